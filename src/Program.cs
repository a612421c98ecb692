/*
 * Sets up the camera SDK and registers the plate callback only if setup succeeded. It then runs
 * one preview window built from App.config settings and closes the SDK once that window is closed.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Windows.Forms;
using CtrlCmmn;

namespace OneCard
{
  static class Program
  {
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      HKCSnap.Init();
      if (HKCSnap.bInit)
        HKCSnap.SetCallBack();
      NameValueCollection settings = ConfigurationManager.AppSettings;
      Application.Run(new FormPreview(settings["IP"], int.Parse(settings["Port"]), settings["UserName"],
        settings["Password"], int.Parse(settings["VideoChannel"]), settings["SetAlarm"] == "1"));
      HKCSnap.Close();
    }
  }
}
