/*
 * Builds one window per camera and wires it to an HKCPreview. The preview gets the black panel's
 * handle for live video, and the two buttons ask it to read a plate or save a frame. While the
 * window is open it sits in CtrlVars.lstPreview, so a plate result for its IP can find it.
 * SetSnapInfo then moves that result onto the window's thread to fill the labels and pictures.
 * Loading registers the window before starting the preview, and closing unregisters it before
 * closing the preview.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using OneCard;

namespace CtrlCmmn
{
  public class FormPreview : Form
  {
    public string IPAddr;
    public IPreview m_Preview;
    public Panel panelRealPlay;
    public PictureBox pictureFull;
    public PictureBox picturePlate;
    public Label labelColor;
    public Label labelLicense;
    public Label labelPicPath;
    public Button buttonCaptureLicence;
    public Button buttonCapturePicture;

    public FormPreview(string ip, int port, string Username, string Password, int VideoChannel, bool isSetAlarm)
    {
      IPAddr = ip;
      Text = "预览 " + ip;
      ClientSize = new Size(820, 430);
      panelRealPlay = AddControl(new Panel { BackColor = Color.Black }, 10, 10, 480, 360);
      pictureFull = AddControl(new PictureBox { SizeMode = PictureBoxSizeMode.Zoom }, 500, 10, 310, 200);
      picturePlate = AddControl(new PictureBox { SizeMode = PictureBoxSizeMode.Zoom }, 500, 220, 150, 50);
      labelColor = AddControl(new Label(), 660, 220, 150, 20);
      labelLicense = AddControl(new Label(), 660, 245, 150, 20);
      buttonCaptureLicence = AddControl(new Button { Text = "抓拍车牌" }, 500, 290, 100, 30);
      buttonCapturePicture = AddControl(new Button { Text = "抓图" }, 610, 290, 100, 30);
      labelPicPath = AddControl(new Label(), 500, 330, 310, 40);
      // The text is read from CErrorMsg once, here. It shows errors recorded before the window
      // opened, such as an SDK init failure, but none added later.
      AddControl(new Label { ForeColor = Color.Red, Text = string.Join("\n", CErrorMsg.lstMsg) }, 10, 380, 800, 40);
      buttonCaptureLicence.Click += (sender, e) => m_Preview.CaptureLicence();
      buttonCapturePicture.Click += buttonCapturePicture_Click;
      // Reading panelRealPlay.Handle creates the panel's native handle now, so the preview has a
      // real window to draw into before Start runs in OnLoad.
      m_Preview = new HKCPreview(ip, port, Username, Password, panelRealPlay.Handle, VideoChannel, isSetAlarm);
    }
    T AddControl<T>(T control, int x, int y, int width, int height) where T : Control
    {
      control.SetBounds(x, y, width, height);
      Controls.Add(control);
      return control;
    }
    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      // Registering before Start means a plate result that arrives as soon as the camera is up can
      // already find this window.
      lock (CtrlVars.lstPreview)
        CtrlVars.lstPreview.Add(this);
      m_Preview.Start();
    }
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      // Unregistering first stops later plate results from finding a form that is being closed.
      lock (CtrlVars.lstPreview)
        CtrlVars.lstPreview.Remove(this);
      m_Preview.Close();
      base.OnFormClosed(e);
    }
    void buttonCapturePicture_Click(object sender, EventArgs e)
    {
      // A timestamp down to the millisecond (17 digits) keeps names distinct unless two captures
      // fall within the same millisecond.
      string fileName = Path.Combine(Application.StartupPath, DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".jpg");
      labelPicPath.Text = m_Preview.CapturePicture(fileName) ? fileName : "抓图失败";
    }
    // 在SDK的线程里调用，交给窗口的线程显示
    public void SetSnapInfo(CPlateResult reco)
    {
      // BeginInvoke posts the update to the window's thread and returns at once, so the caller's
      // thread never waits on the UI.
      BeginInvoke(new Action(() =>
      {
        labelColor.Text = reco.sPlateColor;
        labelLicense.Text = reco.License;
        pictureFull.Image = ToImage(reco.FullPicBytes);
        picturePlate.Image = ToImage(reco.PlatePicBytes);
      }));
    }
    static Image ToImage(byte[] bytes)
    {
      // The stream is left open because Image.FromStream needs it for the image's lifetime. Null
      // bytes give no image, while empty or unreadable bytes make FromStream throw.
      return bytes == null ? null : Image.FromStream(new MemoryStream(bytes));
    }
  }
}
