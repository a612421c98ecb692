/*
 * Holds what the camera previews share: error texts, gathered under a lock, and the list of open
 * preview windows. A plate result searches that list by camera address to find the screen it
 * belongs to.
 */
using System;
using System.Collections.Generic;

namespace CtrlCmmn
{
  public interface IPreview
  {
    void Start();
    void CaptureLicence();
    bool CapturePicture(string fileName);
    void SetDVRTime();
    void Close();
  }
  public abstract class BPreview
  {
    public bool IsConnected { get; set; }
    public bool initOK { get; set; }
    public abstract void Start();
    public abstract void CaptureLicence();
    public abstract bool CapturePicture(string fileName);
    public abstract void SetDVRTime();
    public abstract void Close();
  }
  public class CErrorMsg
  {
    public static List<string> lstMsg = new List<string>();
    public static void Add(string msg)
    {
      lock (lstMsg)
        lstMsg.Add(msg);
    }
  }
  public class CtrlVars
  {
    // 以100毫秒为单位的时间
    public static long Ms100Count { get { return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond / 100; } }
    // 打开的预览窗口
    public static List<FormPreview> lstPreview = new List<FormPreview>();
  }
  public class CPlateResult
  {
    public string License = "";
    public string LicenseReco = "";
    public string sPlateColor = "";
    public byte[] FullPicBytes;
    public byte[] PlatePicBytes;
    public long SnapTick;
    public FormPreview formPreview;

    public CPlateResult(string ip)
    {
      // Find gives the first open window whose IPAddr matches, or null if none does. A result from
      // a camera with no open window therefore carries a null formPreview.
      lock (CtrlVars.lstPreview)
        formPreview = CtrlVars.lstPreview.Find(f => f.IPAddr == ip);
    }
  }
}
