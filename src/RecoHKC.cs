/*
 * Connects to a network camera through the CHCNetSDK wrapper. HKCPreview does the slow setup on a
 * worker thread: it logs in with retries, opens live preview into a window handle, sets capture
 * mode and the device clock, then can open an alarm channel. Close may run on another thread; it
 * sets threadStop for the worker to notice and releases whatever handles exist at that moment.
 * HKCSnap holds process-wide SDK state: Init starts the SDK once, and SetCallBack registers one
 * static handler. That handler turns plate-recognition messages into CPlateResult objects and
 * hands them to the preview form matched by the device's IP.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using CtrlCmmn;

namespace OneCard
{
  /// <summary>
  /// Each instance drives one camera connection. A handle field at -1 means that resource was not
  /// obtained, and Close puts each released handle back to -1.
  /// </summary>
  public class HKCPreview : BPreview, IPreview
  {
    string IPAddr;
    int IPPort;
    string UserName;
    string UserPswd;
    /// <summary>
    /// The worker reads this when it builds the preview request, so it must be assigned before
    /// Start to take effect.
    /// </summary>
    public uint dwStreamType;
    int m_lUserID = -1;
    int m_lRealHandle = -1;
    int lAlarmHandle = -1;    
    /// <summary>
    /// Zero makes the worker skip live preview and go straight to capture mode, clock and alarm
    /// setup; CapturePicture then returns false.
    /// </summary>
    int videoChannel = 1;       
    IntPtr panelPlayWinHandle;
    /// <summary>
    /// Close sets this while a worker exists, and the worker clears it once it acts on it.
    /// </summary>
    bool threadStop;
    Thread threadView;
    bool bSetAlarm;

    IntPtr pUser;

    public HKCPreview(string ip, int port, string Username, string Password, IntPtr panelRealPlayWinHandle, 
      int VideoChannel, bool isSetAlarm)
    {
      IPAddr = ip;
      IPPort = port;
      UserName = Username;
      UserPswd = Password;
      panelPlayWinHandle = panelRealPlayWinHandle;
      videoChannel = VideoChannel;
      bSetAlarm = isSetAlarm;
    }

    public override void Start()
    {
      // An empty or all-zero address means no camera is configured, so no thread starts and the
      // object stays disconnected.
      if (IPAddr == "" || IPAddr == "0.0.0.0")
        return;

      threadView = new System.Threading.Thread(this.TaskLoop);
      threadView.Start();
    }
    private void TaskLoop()
    {
      CHCNetSDK.NET_DVR_DEVICEINFO_V30 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V30();

      // Login has no attempt limit. Each failure waits five one-second sleeps and checks
      // threadStop after each, so a stop request is seen within about a second.
      while (m_lUserID < 0)
      {
        m_lUserID = CHCNetSDK.NET_DVR_Login_V30(IPAddr, IPPort, UserName, UserPswd, ref DeviceInfo);
        if (m_lUserID < 0)
        {
          for (int i = 0; i < 5; ++i)
          {
            System.Threading.Thread.Sleep(1000);
            if (threadStop)
            {
              threadStop = false;
              threadView = null;
              try
              {
                System.Threading.Thread.CurrentThread.Abort();
              }
              catch
              {
              }
            }
          }
        }
      }
      IsConnected = true;

      if (videoChannel != 0)
      {
        CHCNetSDK.NET_DVR_PREVIEWINFO lpPreviewInfo = new CHCNetSDK.NET_DVR_PREVIEWINFO();
        lpPreviewInfo.hPlayWnd = panelPlayWinHandle;//预览窗口
        lpPreviewInfo.lChannel = videoChannel;//预览的设备通道
        lpPreviewInfo.dwStreamType = dwStreamType;// 码流类型：0-主码流，1-子码流，2-码流3，3-码流4，以此类推
        lpPreviewInfo.dwLinkMode = 0;// 连接方式：0- TCP方式，1- UDP方式，2- 多播方式，3- RTP方式，4-RTP/RTSP，5-RSTP/HTTP
        lpPreviewInfo.bBlocked = false; // 0- 非阻塞取流，1- 阻塞取流

        // The preview request is retried every second until a handle comes back. The stop check
        // also runs after a successful attempt, so a stop requested at that moment still closes
        // the connection.
        while (m_lRealHandle < 0)
        {
          m_lRealHandle = CHCNetSDK.NET_DVR_RealPlay_V40(m_lUserID, ref lpPreviewInfo, null, pUser);

          if (m_lRealHandle < 0)
          {
            System.Threading.Thread.Sleep(1000);
          }

          if (threadStop)
          {
            threadStop = false;
            threadView = null;
            Close();
            try
            {
              System.Threading.Thread.CurrentThread.Abort();
            }
            catch
            {
            }
          }
        }        
      }

      CHCNetSDK.NET_DVR_SetCapturePictureMode(1);

      // The device clock is set from the PC's local time once per connection, after login has
      // succeeded.
      SetDVRTime();

      SetAlarmChan();

      // initOK depends only on the alarm channel, so an instance built with isSetAlarm false never
      // sets initOK true, even when login and preview worked.
      initOK = (lAlarmHandle != -1);
      threadView = null;
      // A stop requested after the last poll is handled here, which releases the handles obtained
      // above.
      if (threadStop)
      {
        threadStop = false;
        Close();
      }
      try
      {
        System.Threading.Thread.CurrentThread.Abort();
      }
      catch
      {
      }
    }
    /// <summary>
    /// Without bSetAlarm this only clears the handle. Otherwise it tries once; on failure it waits
    /// ten seconds, polling threadStop each second, then tries a last time. A second failure leaves
    /// lAlarmHandle at -1 and reads the SDK error code without passing it on.
    /// </summary>
    void SetAlarmChan()
    {         
      if (bSetAlarm)
      {
        CHCNetSDK.NET_DVR_SETUPALARM_PARAM struAlarmParam = new CHCNetSDK.NET_DVR_SETUPALARM_PARAM();
        struAlarmParam.dwSize = (uint)Marshal.SizeOf(struAlarmParam);
        //报警信息类型 
        struAlarmParam.byAlarmInfoType = 0;
        struAlarmParam.byLevel = 0;

        ///布防
        lAlarmHandle = CHCNetSDK.NET_DVR_SetupAlarmChan_V41(m_lUserID, ref struAlarmParam);
        if (lAlarmHandle == -1)
        {
          for (int i = 0; i < 10; ++i)
          {
            System.Threading.Thread.Sleep(1000);
            if (threadStop)
            {
              threadStop = false;
              threadView = null;
              Close();
              try
              {
                System.Threading.Thread.CurrentThread.Abort();
              }
              catch
              {
              }
            }
          }
          lAlarmHandle = CHCNetSDK.NET_DVR_SetupAlarmChan_V41(m_lUserID, ref struAlarmParam);

          if (lAlarmHandle == -1)
          {
            uint dwErrorCode = CHCNetSDK.NET_DVR_GetLastError();
            return;
          }
        }
      }
      else
        lAlarmHandle = -1;
    }
    void RealDataCallBack(int lRealHandle, uint dwDataType, ref byte pBuffer,
    uint dwBufSize, IntPtr pUser)
    {
    }
    /// <summary>
    /// The lock object is static, so captures from every camera instance in the process run one at
    /// a time.
    /// </summary>
    static string LockCaptureStr = "LockCaptureStr";
    public override void CaptureLicence()
    {
      lock (LockCaptureStr)
      {
        CHCNetSDK.NET_DVR_SNAPCFG struSnapConfig = new CHCNetSDK.NET_DVR_SNAPCFG();
        // One snapshot is requested per call, and the result of the shoot call is not checked.
        struSnapConfig.bySnapTimes = 1;
        struSnapConfig.dwSize = (uint)Marshal.SizeOf(struSnapConfig);

        CHCNetSDK.NET_DVR_ContinuousShoot(m_lUserID, ref struSnapConfig);
      }
    }

    public override bool CapturePicture(string fileName)
    {
      lock (LockCaptureStr)
      {
        // -1 means no live preview is open: it never opened, videoChannel was 0, or Close already
        // ran.
        if (m_lRealHandle == -1)
          return false;
        bool suc = CHCNetSDK.NET_DVR_CapturePicture(m_lRealHandle, fileName);
        // The pause keeps later captures from starting straight away.
        Thread.Sleep(500);
        return suc;
      }
    }
    public override void SetDVRTime()
    {
      if (m_lUserID < 0)
        return;

      // Local time fields are copied one by one into the SDK struct. For example, 14:05:09 on the
      // 3rd gives dwDay 3, dwHour 14, dwMinute 5 and dwSecond 9.
      DateTime now = System.DateTime.Now;
      CHCNetSDK.NET_DVR_TIME projTime = new CHCNetSDK.NET_DVR_TIME();
      projTime.dwYear = (uint)now.Year;
      projTime.dwMonth = (uint)now.Month;
      projTime.dwDay = (uint)now.Day;
      projTime.dwHour = (uint)now.Hour;
      projTime.dwMinute = (uint)now.Minute;
      projTime.dwSecond = (uint)now.Second;

      IntPtr ptrProTime = IntPtr.Zero;
      try
      {
        // The struct is copied into unmanaged memory because the config call takes a raw pointer
        // and a byte size. The finally block frees that memory even when marshalling or the call
        // throws.
        ptrProTime = Marshal.AllocHGlobal(Marshal.SizeOf(projTime));
        Marshal.StructureToPtr(projTime, ptrProTime, false);
        CHCNetSDK.NET_DVR_SetDVRConfig(m_lUserID, CHCNetSDK.NET_DVR_SET_TIMECFG, 0, ptrProTime,
          (uint)Marshal.SizeOf(projTime));
      }
      catch
      {
      }
      finally
      {
        if (ptrProTime != IntPtr.Zero)
          Marshal.FreeHGlobal(ptrProTime);
      }
      return;
    }
    public override void Close()
    {
      // Signals the worker thread; it stops at its next check and releases what it obtained
      // after this call.
      if (threadView != null)
        threadStop = true;

      // Release order is preview, then alarm channel, then logout. Each step is guarded by its
      // handle and resets it to -1, so a repeat call does nothing. Exceptions are swallowed so the
      // later steps still run.
      if (m_lRealHandle >= 0)
      {
        try
        {
          CHCNetSDK.NET_DVR_StopRealPlay(m_lRealHandle);
        }
        catch
        {
        }
        m_lRealHandle = -1;
      }
      // The alarm channel is closed only when this instance was set up to open one.
      if (bSetAlarm && lAlarmHandle >= 0)
      {
        //撤销布防
        try
        {
          CHCNetSDK.NET_DVR_CloseAlarmChan_V30(lAlarmHandle);
        }
        catch
        {
        }
        lAlarmHandle = -1;
      }

      //注销
      if (m_lUserID >= 0)
      {
        try
        {
          CHCNetSDK.NET_DVR_Logout(m_lUserID);
        }
        catch
        {
        }
        m_lUserID = -1;
      }
    }
  }
  public class HKCSnap
  {
    /// <summary>
    /// The delegate is kept in a static field so the garbage collector cannot reclaim it while
    /// native code still holds its pointer.
    /// </summary>
    static CHCNetSDK.MSGCallBack msgcallback = null;
    static bool IsInit = false;
    static bool IsSetCallBack = false; 
    static IntPtr pUser = IntPtr.Zero;
    public static bool bInit { get { return IsInit; } }
    /// <summary>
    /// After one success, later calls return at once. If HCNetSDK.dll is missing from the HKSDK
    /// folder beside the executable, or NET_DVR_Init throws, an error message is recorded and
    /// IsInit stays false, so a later call tries again.
    /// </summary>
    public static void Init()
    {
      if (IsInit)
        return;
      string path = Application.StartupPath + "\\HKSDK\\HCNetSDK.dll";
      if (!File.Exists(path))
      {
        CErrorMsg.Add("初始化摄像机SDK错误:没有驱动程序!");

        return;
      }
      try
      {
        CHCNetSDK.NET_DVR_Init();
      }
      catch
      { CErrorMsg.Add("初始化摄像机SDK错误!"); return; }
      IsInit = true;
    }
    /// <summary>
    /// IsSetCallBack becomes true even when registration fails. After the warning box, later calls
    /// do not retry until Close resets the flag.
    /// </summary>
    public static void SetCallBack()
    {
      if (IsSetCallBack)
        return;
      msgcallback = new CHCNetSDK.MSGCallBack(HKCSnap.SnapCallBack);
      if (!CHCNetSDK.NET_DVR_SetDVRMessageCallBack_V30(msgcallback, pUser))
        MessageBox.Show("连接摄像机错误，请退出软件重新进入!", 
          "系统提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);

      IsSetCallBack = true;
    }
    /// <summary>
    /// Cleanup runs only after a successful Init and only while the DLL is still present. Resetting
    /// both flags lets Init and SetCallBack run again; if cleanup throws, the flags stay set.
    /// </summary>
    public static void Close()
    {
      if (!IsInit)
        return;
      string path = Application.StartupPath + "\\HKSDK\\HCNetSDK.dll";
      if (!File.Exists(path))
      {
        return;
      }
      try
      {
        CHCNetSDK.NET_DVR_Cleanup();
        IsInit = false;
        IsSetCallBack = false;
      }
      catch
      { }
    }
    private static void SnapCallBack(int lCommand, ref CHCNetSDK.NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo,
      uint dwBufLen, IntPtr pUser)
    {
      // Only plate-recognition results are handled; every other command falls through and is
      // ignored.
      switch (lCommand)
      {
        case CHCNetSDK.COMM_UPLOAD_PLATE_RESULT:
          CHCNetSDK.NET_DVR_PLATE_RESULT struPlateResultInfo =
              (CHCNetSDK.NET_DVR_PLATE_RESULT)Marshal.PtrToStructure(pAlarmInfo, typeof(CHCNetSDK.NET_DVR_PLATE_RESULT));

          // The result object is built from the sending device's IP; when it has no formPreview,
          // the message is dropped.
          CPlateResult reco = new CPlateResult(pAlarmer.sDeviceIP);
          if (reco.formPreview == null)
            return;

          reco.License = struPlateResultInfo.struPlateInfo.sLicense;          

          try
          {
            // Image bytes are copied out of the SDK buffers only when byResultType is 1 and the
            // length is nonzero. A failed copy is swallowed, so the plate text is still delivered.
            if (struPlateResultInfo.dwPicLen != 0 && struPlateResultInfo.byResultType == 1)
            {
              reco.FullPicBytes = new byte[struPlateResultInfo.dwPicLen];
              Marshal.Copy(struPlateResultInfo.pBuffer1, reco.FullPicBytes, 0, (int)struPlateResultInfo.dwPicLen);
            }
              
            if (struPlateResultInfo.dwPicPlateLen != 0 && struPlateResultInfo.byResultType == 1)
            {
              reco.PlatePicBytes = new byte[struPlateResultInfo.dwPicPlateLen];
              Marshal.Copy(struPlateResultInfo.pBuffer2, reco.PlatePicBytes, 0, (int)struPlateResultInfo.dwPicPlateLen);
            }
          }
          catch
          {
          }

          // The no-plate marker text becomes an empty license, which also skips the colour split
          // below.
          if (reco.License == "无车牌")         
            reco.License = "";

          // A leading colour character from the list is split off: "蓝A12345" gives sPlateColor "蓝"
          // and License "A12345". The length check keeps Substring from throwing on an empty
          // license.
          if (reco.License.Length > 0 && "蓝黄白黑绿黄绿".IndexOf(reco.License.Substring(0, 1)) >= 0)
          {
            reco.sPlateColor = reco.License.Substring(0, 1);
            reco.License = reco.License.Substring(1);
          }
          reco.SnapTick = CtrlVars.Ms100Count;
          reco.LicenseReco = reco.License;
          reco.formPreview.SetSnapInfo(reco);  
 
          break;
      }
      return;
    }    
  }
}
