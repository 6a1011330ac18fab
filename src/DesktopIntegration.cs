/*
 * Launcher-only conveniences on the user's desktop: the client font shipped in assets is installed
 * for the current user so that the client's font dialog offers it, the launcher draws its own text
 * in that font, and a shortcut to the launcher is put on the desktop.
 */
namespace Midnight {
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

public static class DesktopIntegration {
  static PrivateFontCollection fonts=new PrivateFontCollection();
  [DllImport("gdi32.dll",CharSet=CharSet.Unicode)] static extern int AddFontResource(string file);
  /// <summary>
  /// Copies each .ttf in assets into the user's font folder. On Windows it is also listed under the
  /// user's Fonts key and added to the session, so a client started later finds it.
  /// </summary>
  public static void InstallFont(string assets) {
    bool windows=Environment.OSVersion.Platform==PlatformID.Win32NT;
    string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),windows?@"Microsoft\Windows\Fonts":"fonts");
    foreach(string file in Directory.Exists(assets)?Directory.GetFiles(assets,"*.ttf"):new string[0]) {
      string target=Path.Combine(dir,Path.GetFileName(file));
      Directory.CreateDirectory(dir); if(!File.Exists(target)) File.Copy(file,target);
      fonts.AddFontFile(target);
      if(windows) { Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\Fonts",Path.GetFileNameWithoutExtension(file)+" (TrueType)",target); AddFontResource(target); }
    }
  }
  /// <summary>
  /// The installed client font. Elsewhere than Windows a private family cannot be measured, so the
  /// font is asked for by name from the user's font folder, which fontconfig reads at start.
  /// </summary>
  public static Font UiFont(float size) { if(fonts.Families.Length==0) throw new IOException("The client font UO Classic (rough) is not in the launcher's assets."); return Environment.OSVersion.Platform==PlatformID.Win32NT?new Font(fonts.Families[0],size):new Font(fonts.Families[0].Name,size); }
  /// <summary>
  /// Writes an internet shortcut to the launcher on the desktop; one already there is kept unless
  /// replace is set. Without a desktop folder there is nothing to do.
  /// </summary>
  public static void Shortcut(string root,bool replace) {
    string desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), link=Path.Combine(desktop,"Lanvifen launcher.url");
    if(!Directory.Exists(desktop) || (File.Exists(link) && !replace)) return;
    File.WriteAllText(link,"[InternetShortcut]\r\nURL="+new Uri(Application.ExecutablePath).AbsoluteUri+"\r\nWorkingDirectory="+root+"\r\nIconFile="+Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","lanvifen.ico")+"\r\nIconIndex=0\r\n");
  }
}
}
