/*
 * Starts the launcher form at most once per install folder and shows any exception that escapes in
 * a message box.
 */
namespace Midnight {
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Program {
  /// <summary>
  /// When the executable sits in a folder named Launcher, the install root is that folder's parent.
  /// Otherwise it is the executable's own folder.
  /// </summary>
  public static string InstallRoot = System.IO.Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","Launcher")) && new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name=="Launcher" ? System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..")) : AppDomain.CurrentDomain.BaseDirectory;
  [STAThread] static void Main() {
    bool owns;
    // The root is lowercased and given exactly one trailing separator before hashing. A different
    // case or a missing slash therefore still maps to the same session-local mutex.
    using(Mutex single=new Mutex(true,"Local\\MidnightLauncher-"+Disk.Hash(Encoding.UTF8.GetBytes((InstallRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar)+System.IO.Path.DirectorySeparatorChar.ToString()).ToLowerInvariant())),out owns)) {
      if(!owns){MessageBox.Show("This launcher is already running.");return;}
      // Forces TLS 1.2 for all later web requests, including manifest and file downloads.
      ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
      Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
      try{Application.Run(new Launcher());}catch(Exception e){MessageBox.Show(e.Message,"Lanvifen launcher");}
    }
  }
}
}
