// Stand-in for the camera and its maker's SDK (HKSDK\HCNetSDK.dll), which can't be had here.
// It holds only the calls, structs and constants that RecoHKC.cs uses, keeps the camera in
// memory and does no network I/O. Only addresses on this machine (127.x.x.x) answer. What the
// camera sees is the folder named by HCNETSDK_SCENE: plate.txt (colour first), full.jpg and
// plate.jpg; a missing file is what it didn't see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace OneCard
{
  public class CHCNetSDK
  {
    public const int COMM_UPLOAD_PLATE_RESULT = 1;
    public const uint NET_DVR_SET_TIMECFG = 1;
    // Error codes for NET_DVR_GetLastError.
    public const uint NET_DVR_NOT_ANSWER = 1;
    public const uint NET_DVR_NOT_LOGIN = 2;
    public const uint NET_DVR_NO_CHANNEL = 3;

    public delegate void MSGCallBack(int lCommand, ref NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo,
      uint dwBufLen, IntPtr pUser);
    public delegate void REALDATACALLBACK(int lRealHandle, uint dwDataType, ref byte pBuffer,
      uint dwBufSize, IntPtr pUser);

    public struct NET_DVR_DEVICEINFO_V30
    {
    }
    public struct NET_DVR_PREVIEWINFO
    {
      public IntPtr hPlayWnd;
      public int lChannel;
      public uint dwStreamType;
      public uint dwLinkMode;
      public bool bBlocked;
    }
    public struct NET_DVR_TIME
    {
      public uint dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond;
    }
    public struct NET_DVR_SETUPALARM_PARAM
    {
      public uint dwSize;
      public byte byAlarmInfoType;
      public byte byLevel;
    }
    public struct NET_DVR_SNAPCFG
    {
      public uint dwSize;
      public byte bySnapTimes;
    }
    public struct NET_DVR_ALARMER
    {
      public string sDeviceIP;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NET_DVR_PLATE_INFO
    {
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
      public string sLicense;
    }
    public struct NET_DVR_PLATE_RESULT
    {
      public byte byResultType;
      public NET_DVR_PLATE_INFO struPlateInfo;
      public uint dwPicLen;
      public uint dwPicPlateLen;
      public IntPtr pBuffer1;
      public IntPtr pBuffer2;
    }

    // A login to the camera at sIP: its live view, its armed alarm channel and its clock. The
    // live-view and alarm handles are the user ID.
    public class CCamera
    {
      public string sIP;
      public bool bRealPlay;
      public bool bAlarm;
      public DateTime dvrTime;
    }
    public static Dictionary<int, CCamera> Logins = new Dictionary<int, CCamera>();
    static int m_lNextUserID;
    static uint m_dwLastError;
    static MSGCallBack m_MsgCallBack;
    static IntPtr m_pUser;

    static CCamera Find(int lUserID)
    {
      CCamera cam;
      if (Logins.TryGetValue(lUserID, out cam))
        return cam;
      m_dwLastError = NET_DVR_NOT_LOGIN;
      return null;
    }
    static byte[] ReadScene(string name)
    {
      string path = Path.Combine(Environment.GetEnvironmentVariable("HCNETSDK_SCENE") ?? "", name);
      return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
    }
    static IntPtr CopyToHGlobal(byte[] bytes)
    {
      IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
      Marshal.Copy(bytes, 0, ptr, bytes.Length);
      return ptr;
    }

    /// <summary>
    /// Always true and sets nothing up in this stub. The real NET_DVR_Init initialises the SDK and
    /// can fail.
    /// </summary>
    public static bool NET_DVR_Init()
    {
      return true;
    }
    public static bool NET_DVR_Cleanup()
    {
      lock (Logins)
      {
        Logins.Clear();
        m_MsgCallBack = null;
      }
      return true;
    }
    public static uint NET_DVR_GetLastError()
    {
      return m_dwLastError;
    }
    public static bool NET_DVR_SetDVRMessageCallBack_V30(MSGCallBack fMessageCallBack, IntPtr pUser)
    {
      m_MsgCallBack = fMessageCallBack;
      m_pUser = pUser;
      return true;
    }
    /// <summary>
    /// The mode is ignored, and CapturePicture writes full.jpg's bytes unchanged. The SDK instead
    /// saves captures in the format this call selects.
    /// </summary>
    public static bool NET_DVR_SetCapturePictureMode(uint dwCaptureMode)
    {
      return true;
    }
    /// <summary>
    /// The user name, password and port are ignored, and lpDeviceInfo is left as passed. The real
    /// login checks the credentials and fills in the device info.
    /// </summary>
    public static int NET_DVR_Login_V30(string sDVRIP, int wDVRPort, string sUserName, string sPassword,
      ref NET_DVR_DEVICEINFO_V30 lpDeviceInfo)
    {
      lock (Logins)
      {
        if (!sDVRIP.StartsWith("127."))
        {
          m_dwLastError = NET_DVR_NOT_ANSWER;
          return -1;
        }
        Logins[m_lNextUserID] = new CCamera { sIP = sDVRIP };
        return m_lNextUserID++;
      }
    }
    public static bool NET_DVR_Logout(int lUserID)
    {
      lock (Logins)
        return Logins.Remove(lUserID);
    }
    /// <summary>
    /// hPlayWnd and the data callback are ignored, so nothing is drawn into the window. The SDK
    /// renders the live stream there.
    /// </summary>
    public static int NET_DVR_RealPlay_V40(int lUserID, ref NET_DVR_PREVIEWINFO lpPreviewInfo,
      REALDATACALLBACK fRealDataCallBack, IntPtr pUser)
    {
      lock (Logins)
      {
        CCamera cam = Find(lUserID);
        if (cam == null)
          return -1;
        if (lpPreviewInfo.lChannel < 1)
        {
          m_dwLastError = NET_DVR_NO_CHANNEL;
          return -1;
        }
        cam.bRealPlay = true;
        return lUserID;
      }
    }
    public static bool NET_DVR_StopRealPlay(int lRealHandle)
    {
      lock (Logins)
      {
        CCamera cam = Find(lRealHandle);
        if (cam == null || !cam.bRealPlay)
          return false;
        cam.bRealPlay = false;
        return true;
      }
    }
    public static bool NET_DVR_SetDVRConfig(int lUserID, uint dwCommand, int lChannel, IntPtr lpInBuffer,
      uint dwInBufferSize)
    {
      lock (Logins)
      {
        CCamera cam = Find(lUserID);
        if (cam == null || dwCommand != NET_DVR_SET_TIMECFG)
          return false;
        NET_DVR_TIME t = (NET_DVR_TIME)Marshal.PtrToStructure(lpInBuffer, typeof(NET_DVR_TIME));
        cam.dvrTime = new DateTime((int)t.dwYear, (int)t.dwMonth, (int)t.dwDay, (int)t.dwHour,
          (int)t.dwMinute, (int)t.dwSecond);
        return true;
      }
    }
    public static int NET_DVR_SetupAlarmChan_V41(int lUserID, ref NET_DVR_SETUPALARM_PARAM lpSetupParam)
    {
      lock (Logins)
      {
        CCamera cam = Find(lUserID);
        if (cam == null)
          return -1;
        cam.bAlarm = true;
        return lUserID;
      }
    }
    public static bool NET_DVR_CloseAlarmChan_V30(int lAlarmHandle)
    {
      lock (Logins)
      {
        CCamera cam = Find(lAlarmHandle);
        if (cam == null || !cam.bAlarm)
          return false;
        cam.bAlarm = false;
        return true;
      }
    }
    public static bool NET_DVR_CapturePicture(int lRealHandle, string sPicFileName)
    {
      byte[] full = ReadScene("full.jpg");
      lock (Logins)
      {
        CCamera cam = Find(lRealHandle);
        if (cam == null || !cam.bRealPlay || full.Length == 0)
          return false;
      }
      File.WriteAllBytes(sPicFileName, full);
      return true;
    }
    // Reads the plate the camera sees and uploads it to the message callback, while the login's
    // alarm channel is armed.
    public static bool NET_DVR_ContinuousShoot(int lUserID, ref NET_DVR_SNAPCFG lpInter)
    {
      // The callback runs on the calling thread before this method returns. The SDK instead
      // delivers uploads later, on its own threads.
      NET_DVR_ALARMER struAlarmer = new NET_DVR_ALARMER();
      MSGCallBack callBack;
      lock (Logins)
      {
        CCamera cam = Find(lUserID);
        if (cam == null || !cam.bAlarm || m_MsgCallBack == null)
          return false;
        struAlarmer.sDeviceIP = cam.sIP;
        callBack = m_MsgCallBack;
      }
      byte[] text = ReadScene("plate.txt");
      byte[] full = ReadScene("full.jpg");
      byte[] plate = ReadScene("plate.jpg");
      NET_DVR_PLATE_RESULT struResult = new NET_DVR_PLATE_RESULT();
      struResult.byResultType = 1;
      struResult.struPlateInfo.sLicense = text.Length > 0 ? Encoding.UTF8.GetString(text).Trim() : "无车牌";
      struResult.dwPicLen = (uint)full.Length;
      struResult.dwPicPlateLen = (uint)plate.Length;
      struResult.pBuffer1 = CopyToHGlobal(full);
      struResult.pBuffer2 = CopyToHGlobal(plate);
      IntPtr pAlarmInfo = Marshal.AllocHGlobal(Marshal.SizeOf(struResult));
      try
      {
        Marshal.StructureToPtr(struResult, pAlarmInfo, false);
        callBack(COMM_UPLOAD_PLATE_RESULT, ref struAlarmer, pAlarmInfo, (uint)Marshal.SizeOf(struResult), m_pUser);
      }
      finally
      {
        Marshal.FreeHGlobal(pAlarmInfo);
        Marshal.FreeHGlobal(struResult.pBuffer1);
        Marshal.FreeHGlobal(struResult.pBuffer2);
      }
      return true;
    }
  }
}
