/*
 * Centres every visible, non-minimised window of one process inside a given area. Once per window,
 * it also types a folder path into a standard dialog whose text mentions a directory or path. Owns
 * tells whether that process owns the foreground window.
 */
namespace Midnight {
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

public static class Windows {
  public delegate bool EnumProc(IntPtr h,IntPtr p);
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb,IntPtr p);
  [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr h,EnumProc cb,IntPtr p);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h,out uint p);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
  [StructLayout(LayoutKind.Sequential)] struct Rect { public int L; public int T; public int R; public int B; }
  [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h,out Rect r);
  [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h,IntPtr a,int x,int y,int width,int height,uint f);
  [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr h,StringBuilder b,int n);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr h,StringBuilder b,int n);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr h,uint m,IntPtr w,string s,uint flags,uint timeout,out IntPtr result);
  /// <summary>
  /// Compares pid with the process that owns the current foreground window.
  /// </summary>
  public static bool Owns(int pid) { uint p; GetWindowThreadProcessId(GetForegroundWindow(),out p); return p==pid; }
  /// <summary>
  /// Reads at most 511 characters of either the class name or the window text.
  /// </summary>
  static string Text(IntPtr h,bool cls) { var b=new StringBuilder(512); if(cls) GetClassName(h,b,512); else GetWindowText(h,b,512); return b.ToString(); }

  public static void Arrange(int pid,Rectangle area,string path,bool autofill,HashSet<IntPtr> seen) {
    EnumWindows(delegate(IntPtr h,IntPtr unused){
      uint p; GetWindowThreadProcessId(h,out p);
      if(p!=(uint)pid || !IsWindowVisible(h) || IsIconic(h)) return true;
      Rect r; if(!GetWindowRect(h,out r)) return true;
      // Windows smaller than 40x30 pixels are left alone.
      int width=r.R-r.L, height=r.B-r.T; if(width<40||height<30) return true;
      // Example: an 800x600 window in a 1920x1080 area at (0,0) moves to (560,240).
      int x=area.Left+(area.Width-width)/2, y=area.Top+(area.Height-height)/2;
      // The flags keep the size and Z order, don't activate the window and post the move
      // asynchronously, so a hung client can't block the launcher.
      if(r.L!=x||r.T!=y) SetWindowPos(h,IntPtr.Zero,x,y,0,0,0x0001|0x0004|0x0010|0x4000);
      // The caller keeps seen across calls, so each dialog is checked for autofill only the first
      // time it appears. #32770 is the standard dialog class.
      if(seen.Add(h) && autofill && Text(h,true)=="#32770") {
        IntPtr result;
        string labels=Text(h,false); var edits=new List<IntPtr>();
        EnumChildWindows(h,delegate(IntPtr c,IntPtr q){if(IsWindowVisible(c)){string cls=Text(c,true); if(cls=="Edit")edits.Add(c); if(cls=="Static")labels+=" "+Text(c,false);}return true;},IntPtr.Zero);
        labels=labels.ToLowerInvariant();
        // Only a dialog with exactly one visible edit box is filled. WM_SETTEXT is sent with a 250
        // ms abort-if-hung timeout, and its result is ignored.
        if(edits.Count==1 && (labels.Contains("directory")||labels.Contains("path"))) SendMessageTimeout(edits[0],0x000C,IntPtr.Zero,path,0x0002,250,out result);
      }
      return true;
    },IntPtr.Zero);
  }
}
}
