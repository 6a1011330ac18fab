/*
 * The small notice shown beside the client's password dialog. It is borderless, stays out of the
 * taskbar and never takes focus, so typing continues in the client's dialog.
 */
namespace Midnight {
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public sealed class PasswordNotice : Form {
  [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int width,int height,uint flags);
  public PasswordNotice() {
    FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; StartPosition=FormStartPosition.Manual; BackColor=Color.FromArgb(24,22,27); Padding=new Padding(12); Size=new Size(260,96);
    Controls.Add(new Label{Dock=DockStyle.Fill,ForeColor=Color.FromArgb(227,203,159),Text="Type your password only into the game's own dialog. The launcher never reads or stores it."});
  }
  protected override bool ShowWithoutActivation{get{return true;}}
  protected override CreateParams CreateParams{get{CreateParams p=base.CreateParams;p.ExStyle|=0x00000080|0x08000000;return p;}}
  /// <summary>
  /// Puts the notice 8 px right of the dialog, level with its top, and stacks the dialog directly
  /// below it so that neither hides the other.
  /// </summary>
  public void Place(IntPtr dialog,Rectangle dialogBounds) {
    Location=new Point(dialogBounds.Right+8,dialogBounds.Top);
    if(!Visible) Show();
    SetWindowPos(dialog,Handle,0,0,0,0,0x0013);
  }
  protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); LanvifenTheme.Frame(e.Graphics,ClientRectangle); }
}
}
