/*
 * Draws the launcher's gold-and-blue ornament and builds the controls that use it.
 * LanvifenTheme.Frame is the one painter: OrnatePanel, OrnateButton and the credits window's button
 * all call it from their paint handlers, so any change to it restyles all of them. CreditsWindow
 * reads a plain-text credits file and puts its first two non-blank lines into a header. It appends
 * the remaining lines one at a time to a read-only rich text box, formatting each line as it goes.
 * The window owns four fonts and releases them when it is disposed.
 */
namespace Midnight
{
    using System;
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

    /// <summary>
    /// Holds the theme colour and the frame painter that every ornate control shares.
    /// </summary>
    public static class LanvifenTheme
    {
        public static readonly Color Gold = Color.FromArgb(197, 164, 106);

        /// <summary>
        /// Draws two nested outlines, a jewel in each corner and a small diamond at the top centre,
        /// all inside r. The corner centres sit 9 px in from the left and top and 10 px in from the
        /// right and bottom, so for r = (0,0,100,50) they are (9,9), (90,9), (9,40) and (90,40).
        /// </summary>
        public static void Frame(Graphics g, Rectangle r)
        {
            // Below 16 px on either side, the inner outline (width minus 13) and the 12 px corner
            // jewels would crowd into each other, so small rectangles get no frame.
            if (r.Width < 16 || r.Height < 16) return;
            // The smoothing mode stays set on the caller's Graphics after this method returns.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen gold = new Pen(Gold), shade = new Pen(Color.FromArgb(93,75,46)))
            {
                g.DrawRectangle(gold, r.X+2, r.Y+2, r.Width-5, r.Height-5);
                g.DrawRectangle(shade, r.X+6, r.Y+6, r.Width-13, r.Height-13);
                // Each jewel is a black disc, an 8 px gradient core and a gold ring. A new brush
                // is made for each corner because the gradient is bound to that corner's square.
                foreach (Point c in new Point[] { new Point(r.Left+9,r.Top+9), new Point(r.Right-10,r.Top+9), new Point(r.Left+9,r.Bottom-10), new Point(r.Right-10,r.Bottom-10) })
                using (LinearGradientBrush blue = new LinearGradientBrush(new Rectangle(c.X-4,c.Y-4,8,8), Color.FromArgb(115,214,250), Color.FromArgb(8,48,81), 45))
                {
                    g.FillEllipse(Brushes.Black, c.X-6, c.Y-6, 12, 12);
                    g.FillEllipse(blue, c.X-4, c.Y-4, 8, 8);
                    g.DrawEllipse(gold, c.X-5, c.Y-5, 10, 10);
                }
                // The diamond is centred on the top edge and reaches 8 px down, so it crosses the
                // outer outline drawn at r.Y+2.
                int x=r.Left+r.Width/2;
                Point[] diamond = { new Point(x,r.Top), new Point(x+4,r.Top+4), new Point(x,r.Top+8), new Point(x-4,r.Top+4) };
                g.DrawPolygon(gold,diamond);
            }
        }
    }

    public class OrnatePanel : Panel
    {
        /// <summary>
        /// Double buffering draws the background and the frame off-screen before they reach the
        /// screen.
        /// </summary>
        public OrnatePanel() { DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); LanvifenTheme.Frame(e.Graphics, ClientRectangle); }
    }

    public class OrnateButton : Button
    {
        /// <summary>
        /// True while the pointer is over the button; it selects the lighter top colour of the
        /// gradient.
        /// </summary>
        bool hover;
        public OrnateButton()
        {
            // With UserPaint set, OnPaint draws the whole button; the colours set here are read
            // there for the text and the focus rectangle.
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            FlatStyle=FlatStyle.Flat; ForeColor=Color.FromArgb(241,220,166); BackColor=Color.FromArgb(12,22,29); Padding=new Padding(12,4,12,4);
        }
        /// <summary>
        /// Invalidate forces a repaint so the hover gradient changes at once.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
        protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
        protected override void OnPaint(PaintEventArgs e)
        {
            // A gradient brush cannot be built on an empty rectangle, so painting stops when the
            // client area has no size.
            Rectangle r=ClientRectangle; if(r.Width<1||r.Height<1)return;
            using(LinearGradientBrush b=new LinearGradientBrush(r,hover?Color.FromArgb(39,65,79):Color.FromArgb(29,40,47),Color.FromArgb(8,14,19),90)) e.Graphics.FillRectangle(b,r);
            LanvifenTheme.Frame(e.Graphics,r);
            // The text is inset 13 by 7 px to keep it inside the frame. Disabled buttons use the
            // system grey, and long captions end in an ellipsis.
            TextRenderer.DrawText(e.Graphics,Text,Font,Rectangle.Inflate(r,-13,-7),Enabled?ForeColor:SystemColors.GrayText,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            if (Focused&&ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(r,-10,-8),ForeColor,BackColor);
        }
    }

    /// <summary>
    /// Modal credits dialog that styles role lines and name lines from a text file differently.
    /// </summary>
    public sealed class CreditsWindow : Form
    {
        private readonly Font headingFont = new Font("Georgia", 19f, FontStyle.Bold);
        private readonly Font roleFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        private readonly Font nameFont = new Font("Georgia", 12f, FontStyle.Regular);
        private readonly Font bodyFont = new Font("Segoe UI", 10f);

        /// <summary>
        /// root is searched before client for CREDITS.TXT. If neither holds the file, four built-in
        /// lines are shown instead.
        /// </summary>
        public CreditsWindow(string root,string client)
        {
            Text="UO Lanvifen | Credits"; StartPosition=FormStartPosition.CenterParent; Size=new Size(740,780); MinimumSize=new Size(560,480); MaximizeBox=false;
            BackColor=Color.FromArgb(17,15,20); ForeColor=Color.FromArgb(227,217,199); Padding=new Padding(20); Font=bodyFont;
            string file=Path.Combine(root,"CREDITS.TXT"); if(!File.Exists(file))file=Path.Combine(client,"CREDITS.TXT");
            // \x1A characters and carriage returns are removed so that CRLF and LF files split
            // into the same lines; the text is read with the system default code page.
            string[] lines=File.Exists(file)?File.ReadAllText(file,Encoding.Default).Replace("\x1A","").Replace("\r","").Split('\n'):new string[]{"ULTIMA ONLINE: UO Lanvifen","Pre-Alpha Credits","","Credits file not found. Place CREDITS.TXT beside the launcher."};
            // Skips blank lines to find the title, then skips more for the subtitle, leaving n at
            // the first body line. For "", "UO", "", "Build 1", "Lead:" the title is "UO", the
            // subtitle is "Build 1" and n is 4.
            int n=0; while(n<lines.Length&&string.IsNullOrWhiteSpace(lines[n]))n++; string project=n<lines.Length?lines[n++].Trim():"UO Lanvifen";
            while(n<lines.Length&&string.IsNullOrWhiteSpace(lines[n]))n++; string build=n<lines.Length?lines[n++].Trim():"Credits";
            Panel header=new Panel{Dock=DockStyle.Top,Height=105};
            Label title=new Label{Text=project,Font=headingFont,ForeColor=Color.FromArgb(216,183,120),Dock=DockStyle.Top,Height=62,TextAlign=ContentAlignment.MiddleCenter};
            Label subtitle=new Label{Text=build,ForeColor=Color.FromArgb(170,152,134),Dock=DockStyle.Bottom,Height=35,TextAlign=ContentAlignment.MiddleCenter}; header.Controls.Add(title);header.Controls.Add(subtitle);
            Panel border=new Panel{Dock=DockStyle.Fill,Padding=new Padding(1),BackColor=Color.FromArgb(104,77,47)};
            RichTextBox body=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(24,21,27),ForeColor=this.ForeColor,Font=nameFont,DetectUrls=false,WordWrap=true,ScrollBars=RichTextBoxScrollBars.Vertical,TabStop=true};
            border.Controls.Add(body);
            // A trimmed line ending in a colon is a role heading; every other line, blank ones
            // included, is styled as a name.
            for(;n<lines.Length;n++){string line=lines[n].Trim(); bool role=line.EndsWith(":",StringComparison.Ordinal);
                // Font, colour and centring are set on the empty selection at the end of the text
                // before appending, so the appended line takes them on.
                body.SelectionStart=body.TextLength; body.SelectionLength=0; body.SelectionAlignment=HorizontalAlignment.Center; body.SelectionFont=role?roleFont:nameFont; body.SelectionColor=role?Color.FromArgb(211,175,110):Color.FromArgb(227,217,199); body.AppendText(line+Environment.NewLine);
            }
            body.SelectionStart=0;body.SelectionLength=0;body.ScrollToCaret();
            Panel footer=new Panel{Dock=DockStyle.Bottom,Height=58};
            OrnateButton close=new OrnateButton{Text="RETURN TO BRITANNIA",Size=new Size(230,36),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(55,35,42),ForeColor=Color.FromArgb(227,203,159),DialogResult=DialogResult.Cancel};
            close.FlatAppearance.BorderColor=Color.FromArgb(127,92,57);close.FlatAppearance.MouseOverBackColor=Color.FromArgb(78,44,48);
            footer.Controls.Add(close);
            // Keeps the button centred whenever the footer is resized; 18 px from the top keeps it
            // inside the 58 px footer.
            footer.Resize+=(_,__)=>close.Location=new Point((footer.Width-close.Width)/2,18);
            // The Fill-docked border is added first so that the footer and header take their edges
            // under WinForms docking and the border fills the rest. Escape and Enter both press
            // close, which ends the dialog with DialogResult.Cancel.
            Controls.Add(border);Controls.Add(footer);Controls.Add(header);CancelButton=close;AcceptButton=close;
            // Once the window is visible, the view scrolls back to the top and focus moves from
            // the text box to the button.
            Shown+=(_,__)=>{body.SelectionStart=0;body.ScrollToCaret();close.Focus();};
        }
        /// <summary>
        /// The fonts are released only when disposing, after the base has torn down the controls
        /// that use them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if(disposing){headingFont.Dispose();roleFont.Dispose();nameFont.Dispose();bodyFont.Dispose();}
        }
    }
}
