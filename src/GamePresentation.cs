/*
 * Drives a running game client from the launcher through repeated Tick calls. Each tick collects
 * the client's visible, non-minimised top-level windows. It adopts the first non-dialog window
 * that has a menu as Main, strips that menu and sizes the window, centres new windows in the
 * launcher area and auto-picks the configured shard in the server dialog. Once Main exists, it
 * applies text colour and audio once, then opens the font dialog and fills it in. FrameWindow is
 * then placed behind the last client window, with holes around each client window and the password
 * notice. ClientContract runs separately and rejects a CLIENT.EXE whose fixed bytes, marker,
 * pinned shard index or stored shard address differ from what this launcher expects.
 */
namespace Midnight
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Windows.Forms;
    using System.Web.Script.Serialization;

    public sealed class GamePresentation : IDisposable
    {
        /// <summary>
        /// Main stays zero until Tick finds the client's main window, and Command and SetAudio do
        /// nothing while it is zero. arranged holds the windows already centred once.
        /// </summary>
        public IntPtr Main; private HashSet<IntPtr> arranged=new HashSet<IntPtr>(); private PasswordNotice passwordNotice=new PasswordNotice();
        /// <summary>
        /// layout makes the next tick re-centre every window. fontPending, fontDone and
        /// fontDeadline run the font step once: first a delay before opening the dialog, then a
        /// timeout while waiting for it.
        /// </summary>
        private Process process; private Config config; private Action<string> log; private bool layout=true,selected,initialized,fontPending,fontDone; private DateTime fontDeadline;
        private FrameWindow frame;
        public GamePresentation(Process p,Config c,string assets,Action<string> logger){process=p;config=c;log=logger;frame=new FrameWindow(Path.Combine(assets,"frame.png"));}
        /// <summary>
        /// Hides the frame and makes the next Tick re-centre all client windows, not only new ones.
        /// </summary>
        public void Recenter(){layout=true;frame.Hide();}
        /// <summary>
        /// Posts id as message 273 to Main without waiting for a reply, then passes Main to
        /// Windows.SetForegroundWindow.
        /// </summary>
        public void Command(int id){ if(Main!=IntPtr.Zero){PostMessage(Main,273,new IntPtr(id),IntPtr.Zero);Windows.SetForegroundWindow(Main);}}
        [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid); [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool WriteProcessMemory(IntPtr handle,IntPtr address,byte[] bytes,IntPtr size,out IntPtr written);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool ReadProcessMemory(IntPtr process,IntPtr address,byte[] buffer,IntPtr size,out IntPtr read);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr h,uint msg,IntPtr w,string l,uint flags,uint ms,out IntPtr result);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr h,uint msg,IntPtr w,IntPtr l,uint flags,uint ms,out IntPtr result);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h,uint m,IntPtr w,IntPtr l);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb,IntPtr p);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h,out uint p);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h,out Rect r);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr h,StringBuilder b,int n);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr h,StringBuilder b,int n);
        [DllImport("user32.dll")] static extern IntPtr GetDlgItem(IntPtr h,int id);
        [DllImport("user32.dll")] static extern IntPtr GetMenu(IntPtr h);
        [DllImport("user32.dll")] static extern bool SetMenu(IntPtr h,IntPtr menu);
        [DllImport("user32.dll")] static extern bool DrawMenuBar(IntPtr h);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int width,int height,uint flags);
        delegate bool EnumProc(IntPtr h,IntPtr p);
        [StructLayout(LayoutKind.Sequential)] struct Rect{public int L,T,R,B; public Rectangle Rectangle{get{return Rectangle.FromLTRB(L,T,R,B);}}}
        /// <summary>
        /// Reads the class name when cls is true and the window title otherwise, cut to at most 255
        /// characters.
        /// </summary>
        static string Text(IntPtr h,bool cls){ var b=new StringBuilder(256); if(cls)GetClassName(h,b,256);else GetWindowText(h,b,256); return b.ToString(); }
        /// <summary>
        /// Waits at most 200 ms. A failed or timed-out send returns -1 instead of the reply, which
        /// is why callers compare against -1.
        /// </summary>
        static IntPtr Send(IntPtr h,uint m,int w,int l){ IntPtr r; return SendMessageTimeout(h,m,new IntPtr(w),new IntPtr(l),2,200,out r)==IntPtr.Zero?new IntPtr(-1):r; }
        /// <summary>
        /// Reads 4 bytes at the client's module base plus rva. It gives true for a non-zero value
        /// and null if the read fails or returns fewer than 4 bytes.
        /// </summary>
        Nullable<bool> Flag(int rva){ byte[] b=new byte[4]; IntPtr read; return ReadProcessMemory(process.Handle,new IntPtr(process.MainModule.BaseAddress.ToInt64()+rva),b,new IntPtr(4),out read)&&read.ToInt32()==4 ? (Nullable<bool>)(BitConverter.ToInt32(b,0)!=0) : null; }
        /// <summary>
        /// Acts only when the current flag differs from on; after the toggle command it reads the
        /// flag again to confirm. Both the flag address and the command id depend on isMusic. An
        /// unreadable flag, a timeout or an unchanged flag throws IOException.
        /// </summary>
        void NativeAudio(bool isMusic,bool on){ var before=Flag(isMusic?4288516:4288520); if(before==null)throw new IOException("Cannot read client audio state.");
            if(before.Value!=on){ if(Send(Main,273,isMusic?40073:40074,0).ToInt64()==-1)throw new IOException("Client audio control timed out."); var after=Flag(isMusic?4288516:4288520); if(after==null||after.Value!=on)throw new IOException("Client did not accept audio change.");} }
        public void SetAudio(bool isMusic,bool on){ if(Main==IntPtr.Zero)return; NativeAudio(isMusic,on); }
        /// <summary>
        /// Opens the client process and writes two bytes at a fixed offset from its module base. A
        /// failed open or a short write throws, and the handle is closed in every case.
        /// </summary>
        void WhiteText()
        {
            IntPtr h=OpenProcess(0x0008|0x0020,false,process.Id); if(h==IntPtr.Zero)throw new IOException("Cannot set default text colour.");
            try{ IntPtr n; var b=new byte[]{255,127}; if(!WriteProcessMemory(h,new IntPtr(process.MainModule.BaseAddress.ToInt64()+0x416ED5),b,new IntPtr(2),out n)||n.ToInt32()!=2)throw new IOException("Default text colour could not be applied.");}
            finally{CloseHandle(h);}
        }
        /// <summary>
        /// Acts only on a dialog that has both items 1136 and 1138. It sets their text to the font
        /// name and size, posts message 273 with id 1 and marks the step done. A dialog missing
        /// either item is skipped, and the step stays pending.
        /// </summary>
        void DefaultFont(IntPtr dialog)
        {   IntPtr name=GetDlgItem(dialog,1136), size=GetDlgItem(dialog,1138); if(name==IntPtr.Zero||size==IntPtr.Zero)return;
            IntPtr r; SendMessageTimeout(name,0x000C,IntPtr.Zero,"UO Classic (rough)",2,250,out r);SendMessageTimeout(size,0x000C,IntPtr.Zero,"12",2,250,out r);
            PostMessage(dialog,273,new IntPtr(1),IntPtr.Zero); fontPending=false;fontDone=true;
            log("Default client font: UO Classic (rough). Use Font to change it.");
        }

        /// <summary>
        /// Called repeatedly with the backdrop form and the screen area the client is centred in.
        /// Main, the window flags and the frame state are all updated only here.
        /// </summary>
        public void Tick(Form backdrop,Rectangle area)
        {   var windows=new List<IntPtr>();
            // Collects windows in the order EnumWindows returns them; later steps treat the last
            // entry as the one the frame sits behind.
            EnumWindows((h,unused)=>{ uint p;GetWindowThreadProcessId(h,out p); if(p==process.Id&&IsWindowVisible(h)&&!IsIconic(h))windows.Add(h);return true;},IntPtr.Zero);
            foreach(var w in windows)
            {   string cls=Text(w,true),title=Text(w,false);
                // Happens once. Main is sized to 648 px wide and 526 px high minus a trim clamped
                // to 0..40, then centred. With a trim of 25 and an area of 1000x800 at (0,0), the
                // window is 648x501 at (176,149).
                if(cls!="#32770" && GetMenu(w)!=IntPtr.Zero && Main==IntPtr.Zero){Main=w;SetMenu(w,IntPtr.Zero);DrawMenuBar(w);SetWindowPos(w,IntPtr.Zero,area.Left+(area.Width-648)/2,area.Top+(area.Height-(526-Math.Max(0,Math.Min(40,config.GameHeightTrim))))/2,648,526-Math.Max(0,Math.Min(40,config.GameHeightTrim)),0x4034);log("Client menu moved to launcher controls; width preserved; bottom trimmed by "+config.GameHeightTrim+" pixels.");}
                // While the font step is pending, any #32770 window is treated as the font dialog.
                if(fontPending&&cls=="#32770")DefaultFont(w);
                // The list is touched only when it holds more entries than ShardIndex and the
                // selection call returns that index. Otherwise later ticks try again.
                if(cls=="#32770" && title=="Choose Server" && config.AutoSelectShard && !selected)
                {   var list=GetDlgItem(w,1196); int n=Send(list,395,0,0).ToInt32();
                    if(n>config.ShardIndex && Send(list,390,config.ShardIndex,0).ToInt32()==config.ShardIndex)
                    {selected=true;PostMessage(w,273,new IntPtr(1),IntPtr.Zero);log("Selected validated shard "+config.ShardHost+":"+config.ShardPort);}
                }
                // arranged.Add is true only the first time a window is seen, so each window is
                // centred once unless layout is set. Windows smaller than 40x30 stay where they
                // are.
                Rect bounds; if(GetWindowRect(w,out bounds)&&(arranged.Add(w)||layout)){int bw=bounds.R-bounds.L,bh=bounds.B-bounds.T;
                    if(bw>=40&&bh>=30)SetWindowPos(w,IntPtr.Zero,area.Left+(area.Width-bw)/2,area.Top+(area.Height-bh)/2,0,0,0x4015);}
            }
            // One-time setup. Each step logs its own failure and the next step still runs; a music
            // failure also sets config.Music to false.
            if(Main!=IntPtr.Zero && !initialized){
                initialized=true;fontDeadline=DateTime.UtcNow.AddSeconds(2);
                try{WhiteText();}catch(Exception ex){log(ex.Message);}
                try{SetAudio(true,config.Music);}catch(Exception ex){config.Music=false;log(ex.Message);}
                try{SetAudio(false,config.Sound);}catch(Exception ex){log(ex.Message);}
            }
            // The font dialog opens no sooner than 2 seconds after setup and only while no #32770
            // window is showing. After that it has 10 seconds to be filled.
            if(initialized&&!fontPending&&!fontDone&&DateTime.UtcNow>=fontDeadline&&!windows.Exists(h=>Text(h,true)=="#32770"))
            {fontPending=true;fontDeadline=DateTime.UtcNow.AddSeconds(10);Command(40004);}
            if(fontPending&&DateTime.UtcNow>fontDeadline){fontPending=false;fontDone=true;log("Automatic font selection timed out. Click Font and select UO Classic (rough).");}
            // Cleared after the pass, so a Recenter affects exactly one tick.
            layout=false;
            bool backdropForeground=Windows.GetForegroundWindow()==backdrop.Handle;
            // The game counts as visible when Windows.Owns reports the client process or when the
            // backdrop itself is in the foreground.
            bool gameVisible=Windows.Owns(process.Id) || backdropForeground;
            // The password dialog is the first #32770 window whose title contains "password", in
            // any case.
            IntPtr pass=windows.Find(h=>Text(h,true)=="#32770" && Text(h,false).IndexOf("password",StringComparison.OrdinalIgnoreCase)>=0); Rect passBounds;
            if(gameVisible && backdrop.WindowState!=FormWindowState.Minimized && pass!=IntPtr.Zero && GetWindowRect(pass,out passBounds)) passwordNotice.Place(pass,passBounds.Rectangle); else passwordNotice.Hide();
            // With the backdrop in front, the client windows are re-stacked from last to first so
            // the backdrop does not cover them.
            if(backdropForeground)for(int i=windows.Count-1;i>=0;i--)SetWindowPos(windows[i],IntPtr.Zero,0,0,0,0,0x0013);
            // Any one of these conditions hides the frame and ends the tick early.
            if(!gameVisible || backdrop.WindowState==FormWindowState.Minimized || !config.Artwork || !config.FrameOverlay || windows.Count==0){frame.Hide();return;}
            var lower=new List<Rectangle>();
            // Each window's rectangle grows by 12 px on every side, so the frame keeps a margin
            // around it.
            foreach(var w in windows){Rect box; if(GetWindowRect(w,out box)){Rectangle r=box.Rectangle;r.Inflate(12,12);lower.Add(r);}}
            if(passwordNotice.Visible) lower.Add(passwordNotice.Bounds);
            // The footer height is the backdrop's client height below area's bottom edge, never
            // less than 150. For a 900 px client whose top is at screen y 100 and an area bottom
            // of 820, it is 900 - 720 = 180.
            frame.Place(backdrop.RectangleToScreen(backdrop.ClientRectangle),lower,windows[windows.Count-1],Math.Max(150,backdrop.ClientSize.Height-(area.Bottom-backdrop.PointToScreen(Point.Empty).Y)));
        }
        public void Dispose(){ passwordNotice.Dispose(); frame.Dispose(); }
    }

    /// <summary>
    /// Borderless window that shows frame.png, when that file exists, under the theme frame and is
    /// shaped to leave holes.
    /// </summary>
    public sealed class FrameWindow : Form
    {
        Image art;
        public FrameWindow(string file){FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;BackColor=Color.Black;DoubleBuffered=true;if(File.Exists(file))art=Image.FromFile(file);}
        protected override bool ShowWithoutActivation{get{return true;}}
        protected override CreateParams CreateParams{get{CreateParams p=base.CreateParams;p.ExStyle|=0x00000020|0x00000080|0x08000000;return p;}} //不激活 + 不干扰游戏鼠标
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int width,int height,uint flags);
        /// <summary>
        /// Covers bounds, then cuts away the top 72 px, the bottom footerHeight px and every
        /// rectangle in windows (moved from screen to form coordinates). Only the part left over is
        /// painted and takes clicks. The previous region is disposed after the new one replaces it.
        /// </summary>
        public void Place(Rectangle bounds,List<Rectangle> windows,IntPtr behind,int footerHeight)
        {   Bounds=bounds;
            var shape=new Region(new Rectangle(Point.Empty,Size));
            shape.Exclude(new Rectangle(0,0,Width,72));shape.Exclude(new Rectangle(0,Math.Max(0,Height-footerHeight),Width,footerHeight)); //保持帽饰和按钮区域可用
            foreach(var w in windows)shape.Exclude(new Rectangle(w.X-bounds.X,w.Y-bounds.Y,w.Width,w.Height));
            Region old=Region;Region=shape;if(old!=null)old.Dispose();
            // Shown without activation when hidden, then placed directly below behind in z-order.
            if(!Visible)Show();SetWindowPos(Handle,behind,0,0,0,0,0x0013); Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {   base.OnPaint(e);
            if(art!=null)e.Graphics.DrawImage(art,ClientRectangle);
            // The theme frame is drawn 10 px inside the artwork.
            LanvifenTheme.Frame(e.Graphics,Rectangle.Inflate(ClientRectangle,-10,-10));
        }
        protected override void Dispose(bool disposing){base.Dispose(disposing);if(disposing&&art!=null)art.Dispose();}
    }

    /// <summary>
    /// Checks CLIENT.EXE against fixed offsets, expected bytes and a marker string; RequireBytes
    /// throws when the file is too short or any byte differs.
    /// </summary>
    public static class ClientContract
    {   static void RequireBytes(byte[] file,int offset,byte[] expected){if(offset+expected.Length>file.Length)throw new IOException("Unsupported client integration layout.");for(int i=0;i<expected.Length;i++)if(file[offset+i]!=expected[i])throw new IOException("This client needs a matching launcher integration update.");}
        /// <summary>
        /// Reads the whole file and throws IOException at the first mismatch, so a launch proceeds
        /// only when every check passes, ending with the host and port stored for the shard.
        /// </summary>
        public static void Validate(Store s)
        {   var f=File.ReadAllBytes(Path.Combine(s.Client,"CLIENT.EXE"));
            if(f.Length<205664||f[137236]!=0xB8||f[205660]!=0x2E||f[205661]!=0x5C)throw new IOException("Unrecognized client shard-dialog layout. Use the supplied CLIENT.EXE for this launcher build.");
            if(!File.Exists(Path.Combine(s.Client,"LanvifenMidi.dll")) || Encoding.ASCII.GetString(f).IndexOf("LANVIFEN_NATIVE_MIDI_V4",StringComparison.Ordinal)<0)throw new IOException("Update the client files before starting: native music adapter is missing.");
            RequireBytes(f,0x150A7,new byte[]{0x66,0x83,0x3D,0xD5,0x6E,0x81,0,0});RequireBytes(f,0x23636,new byte[]{0xA1,0x04,0x70,0x81,0});RequireBytes(f,0x23692,new byte[]{0xA1,0x08,0x70,0x81,0});
            // ShardIndex must be 0 to 2 and must equal the 32-bit value stored in the file.
            if(s.Config.ShardIndex<0||s.Config.ShardIndex>2)throw new IOException("ShardIndex must be 0, 1, or 2 for this client.");if(BitConverter.ToInt32(f,0x21815)!=s.Config.ShardIndex)throw new IOException("Client is pinned to a different shard index. Publish a matching client and launcher configuration.");
            // Shard entries are 24 bytes each, starting at 0x32200; after the first 4 bytes come
            // four 32-bit address parts and a 32-bit port. For index 1 the entry starts at
            // 0x32218, the host is read from 0x3221C to 0x32228 and the port from 0x3222C.
            int x=0x32200+s.Config.ShardIndex*24;string host=BitConverter.ToInt32(f,x+4)+"."+BitConverter.ToInt32(f,x+8)+"."+BitConverter.ToInt32(f,x+12)+"."+BitConverter.ToInt32(f,x+16);int port=BitConverter.ToInt32(f,x+20);
            if(host!=s.Config.ShardHost||port!=s.Config.ShardPort)throw new IOException("Selected client shard is "+host+":"+port+", not "+s.Shard+". Launch blocked to protect player.dat.");
        }
    }
}
