/*
 * Runs the previews against the in-memory SDK. The constructor writes a scene folder (a 640x360
 * frame, a 200x60 plate picture and the plate text), points HCNETSDK_SCENE at it and registers the
 * callback. Each test starts an HKCPreview directly or opens a FormPreview, waits until initOK
 * shows that starting has finished, and then checks the SDK's login state or what the form shows.
 * The preview's private threadView field is read by reflection to see whether a login worker
 * exists and whether it ends.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CtrlCmmn;
using OneCard;
using Xunit;

public class Tests
{
  string sScene = Path.Combine(Path.GetTempPath(), "onecard-scene");

  public Tests()
  {
    Directory.CreateDirectory(sScene);
    new Bitmap(640, 360).Save(Path.Combine(sScene, "full.jpg"), ImageFormat.Jpeg);
    new Bitmap(200, 60).Save(Path.Combine(sScene, "plate.jpg"), ImageFormat.Jpeg);
    // The first character is the colour. With this text the form is expected to show 蓝 as colour
    // and 京A12345 as licence.
    File.WriteAllText(Path.Combine(sScene, "plate.txt"), "蓝京A12345");
    Environment.SetEnvironmentVariable("HCNETSDK_SCENE", sScene);
    HKCSnap.SetCallBack();
  }
  static void WaitFor(Func<bool> done)
  {
    // Polls for up to 200 rounds of 50 ms, about 10 s. DoEvents runs the form's posted BeginInvoke
    // updates on this thread, which the label checks depend on.
    for (int i = 0; i < 200 && !done(); ++i)
    {
      Application.DoEvents();
      Thread.Sleep(50);
    }
    Assert.True(done());
  }
  static HKCPreview StartPreview(string ip, int videoChannel)
  {
    HKCPreview preview = new HKCPreview(ip, 8000, "admin", "12345", IntPtr.Zero, videoChannel, true);
    preview.Start();
    return preview;
  }
  static Thread Worker(HKCPreview preview)
  {
    return (Thread)typeof(HKCPreview).GetField("threadView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(preview);
  }
  static FormPreview OpenScreen(string ip)
  {
    FormPreview form = new FormPreview(ip, 8000, "admin", "12345", 1, true);
    form.Show();
    WaitFor(() => ((BPreview)form.m_Preview).initOK);
    return form;
  }

  [Fact]
  public void StartConnectsSyncsClockAndArmsAlarm()
  {
    HKCPreview preview = StartPreview("127.0.0.1", 1);
    WaitFor(() => preview.initOK);
    Assert.True(preview.IsConnected);
    CHCNetSDK.CCamera cam = CHCNetSDK.Logins.Values.First(c => c.sIP == "127.0.0.1");
    Assert.True(cam.bRealPlay && cam.bAlarm);
    // The clock written at start must lie within 2 s of now.
    Assert.InRange((DateTime.Now - cam.dvrTime).TotalSeconds, 0, 2);
    preview.Close();

    Assert.Null(Worker(StartPreview("", 1)));
    Assert.Null(Worker(StartPreview("0.0.0.0", 1)));
  }

  [Fact]
  public void PlateReachesOnlyTheScreenOfItsCamera()
  {
    FormPreview form = OpenScreen("127.0.0.2");
    form.buttonCaptureLicence.PerformClick();
    WaitFor(() => form.labelLicense.Text == "京A12345");
    Assert.Equal("蓝", form.labelColor.Text);
    Assert.Equal(640, form.pictureFull.Image.Width);
    Assert.Equal(200, form.picturePlate.Image.Width);

    HKCPreview other = StartPreview("127.0.0.3", 1);
    WaitFor(() => other.initOK);
    // The scene changes before the second camera reads a plate. The first window must keep its old
    // licence, because results go only to the window with the matching IP.
    File.WriteAllText(Path.Combine(sScene, "plate.txt"), "黄沪B67890");
    other.CaptureLicence();
    Application.DoEvents();
    Assert.Equal("京A12345", form.labelLicense.Text);
    other.Close();

    // Without plate.txt the stub reports its no-plate text, and the test expects both labels to
    // end up empty.
    File.Delete(Path.Combine(sScene, "plate.txt"));
    form.buttonCaptureLicence.PerformClick();
    WaitFor(() => form.labelLicense.Text == "");
    Assert.Equal("", form.labelColor.Text);
    form.Close();
  }

  [Fact]
  public void CapturePictureWritesTheFrame()
  {
    FormPreview form = OpenScreen("127.0.0.4");
    form.buttonCapturePicture.PerformClick();
    // On success labelPicPath holds the saved file's path, and that file must equal the scene
    // frame.
    Assert.Equal(File.ReadAllBytes(Path.Combine(sScene, "full.jpg")), File.ReadAllBytes(form.labelPicPath.Text));
    File.Delete(form.labelPicPath.Text);
    File.Delete(Path.Combine(sScene, "full.jpg"));
    form.buttonCapturePicture.PerformClick();
    Assert.Equal("抓图失败", form.labelPicPath.Text);
    form.Close();

    // Channel 0 makes live view fail, yet initOK is still expected to be reached. Capture must
    // then return false.
    HKCPreview noView = StartPreview("127.0.0.5", 0);
    WaitFor(() => noView.initOK);
    Assert.False(noView.CapturePicture(Path.Combine(sScene, "none.jpg")));
    noView.Close();
  }

  [Fact]
  public void CloseReleasesCameraAndEndsLoginRetries()
  {
    HKCPreview preview = StartPreview("127.0.0.6", 1);
    WaitFor(() => preview.initOK);
    preview.Close();
    Assert.DoesNotContain(CHCNetSDK.Logins.Values, c => c.sIP == "127.0.0.6");

    HKCPreview retrying = StartPreview("10.0.0.1", 1);
    Thread worker = Worker(retrying);
    retrying.Close();
    Assert.True(worker.Join(3000));
    Assert.False(retrying.IsConnected);
  }

  [Fact]
  public void InitWithoutDriverRecordsError()
  {
    // The test expects Init to fail here, leaving bInit false and the no-driver text in CErrorMsg.
    HKCSnap.Init();
    Assert.False(HKCSnap.bInit);
    Assert.Contains("初始化摄像机SDK错误:没有驱动程序!", CErrorMsg.lstMsg);
  }
}
