/*
 * Embeds a custom user interface inside the main window of a separately started process, and
 * supplies the icon button it uses for Discord. Start waits on a background STA thread for that
 * process's main window. It then reparents a set of borderless WinForms forms into that window and
 * runs a message loop on the thread. A 250 ms timer keeps the forms scaled to the parent's client
 * size and closes everything once the process exits. The button draws its glyph in OnPaint, either
 * opening an invite link or acting as the account-login trigger, whose refresh value is handed
 * over through PendingRefresh.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CydaRen
{
internal sealed class ArenaDiscord:Button{
    /// <summary>
    /// With login true the button becomes the account variant: no click handler is attached here,
    /// and Start wires its click to the login dialog instead.
    /// </summary>
    internal ArenaDiscord(bool login=false){
        Text="Discord";AccessibleName="Rejoindre le Discord Pelraren";TabStop=true;
        FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;BackColor=Color.FromArgb(7,14,20);
        ForeColor=Color.FromArgb(216,229,237);Cursor=Cursors.Hand;
        account=login;AccessibleName=account?"Connecter mon compte Discord au launcher":"Rejoindre le Discord Pelraren";
        tip.SetToolTip(this,AccessibleName);
        MouseEnter+=delegate{hover=true;Invalidate();};
        MouseLeave+=delegate{hover=false;Invalidate();};
        if(!account)Click+=delegate{
            // When DiscordAuth.Open reports failure, the link is shown in a message box so the
            // user can open it by hand.
            if(!DiscordAuth.Open(Invite))MessageBox.Show("Ouvre ce lien dans ton navigateur : "+Invite,"Discord Pelraren");
        };
    }
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;g.Clear(BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
        // The lighter circle behind the glyph appears while the pointer is over the button or it
        // has focus.
        if(hover||Focused)using(SolidBrush circle=new SolidBrush(Color.FromArgb(24,38,49)))g.FillEllipse(circle,1,1,Width-2,Height-2);
        // The glyph is designed on a 38 by 34 grid and fitted with a 4 pixel margin on each side.
        // For example, 208 by 68 gives min(200/38, 60/34) = 1.76, and the translation centres it.
        float scale=Math.Min((Width-8)/38f,(Height-8)/34f);
        g.TranslateTransform((Width-38*scale)/2,(Height-34*scale)/2);g.ScaleTransform(scale,scale);
        Color c=hover||Focused?Color.FromArgb(205,228,241):ForeColor;using(SolidBrush b=new SolidBrush(c)){
            using(GraphicsPath p=new GraphicsPath()){
                p.AddBezier(5,24,4,19,6,11,9,9);p.AddBezier(9,9,12,8,14,8,14,8);p.AddLine(14,8,15,10);
                p.AddBezier(15,10,18,9,20,9,23,10);p.AddLine(23,10,24,8);p.AddBezier(24,8,26,8,29,9,29,9);
                p.AddBezier(29,9,32,14,34,20,33,24);p.AddBezier(33,24,30,27,27,28,25,28);p.AddLine(25,28,23,25);
                p.AddBezier(23,25,26,25,28,24,29,23);p.AddBezier(29,23,23,26,15,26,9,23);
                p.AddBezier(9,23,10,24,12,25,15,25);p.AddLine(15,25,13,28);p.AddBezier(13,28,10,28,7,26,5,24);p.CloseFigure();
                // The two small ellipses are filled with the background colour, so they read as
                // holes cut into the filled shape.
                g.FillPath(b,p);using(SolidBrush hole=new SolidBrush(BackColor)){g.FillEllipse(hole,12,15,5,7);g.FillEllipse(hole,22,15,5,7);}
            }
        }
    }
    /// <summary>
    /// The tooltip is owned by this button and is released with it.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing)tip.Dispose();base.Dispose(disposing);}
    internal static ArenaDiscord CreateAccountButton(){return new ArenaDiscord(true);}
    /// <summary>
    /// Written from the login flow and read elsewhere; volatile because the writer runs on the
    /// embedding thread.
    /// </summary>
    internal static volatile string PendingRefresh;
    /// <summary>
    /// Returns immediately; all work runs on its own thread, and any exception ends that thread's
    /// message loop silently.
    /// </summary>
    internal static void Start(Process core){
        Thread t=new Thread(delegate(){
            try{
                IntPtr parent=IntPtr.Zero;
                // Polls every 150 ms because the main window handle stays zero until the process
                // creates its window. Refresh is needed to reread it.
                while(!core.HasExited&&parent==IntPtr.Zero){core.Refresh();parent=core.MainWindowHandle;if(parent==IntPtr.Zero)Thread.Sleep(150);}
                // The process exited before showing a window, so nothing is embedded; finally
                // still calls ExitThread.
                if(parent==IntPtr.Zero)return;
                SetWindowText(parent,"Pelraren");EnableWindow(GetDlgItem(parent,103),false);
                Action<int,int> arenaClick=delegate(int lx,int ly){
                    Rect c; if(!GetClientRect(parent,out c))return;
                    // Maps a point on a 1280-wide layout to the current client width and packs y
                    // into the high word and x into the low word. For example, (640,360) at width
                    // 1920 gives k = 1.5 and lParam = (540<<16)|960.
                    float k=c.Right/1280f;int lp=((int)(ly*k)<<16)|((int)(lx*k)&0xffff);
                    PostMessage(parent,WM_MOUSEMOVE,IntPtr.Zero,(IntPtr)lp);
                    PostMessage(parent,WM_LBUTTONDOWN,(IntPtr)MK_LBUTTON,(IntPtr)lp);
                    PostMessage(parent,WM_LBUTTONUP,IntPtr.Zero,(IntPtr)lp);
                };
                // The nested usings dispose every embedded form, the timer and the button once
                // Application.Run returns.
                using(ArenaLauncherView view=new ArenaLauncherView(core.StartInfo.WorkingDirectory,true)){
                using(ArenaJournal journal=new ArenaJournal(false)){
                using(ArenaChrome header=new ArenaChrome(true))
                using(ArenaChrome readiness=new ArenaChrome(false))
                using(PelrarenBrand brand=new PelrarenBrand(core.StartInfo.WorkingDirectory))
                using(Form settingsHost=new Form())
                using(ArenaOptions.SlateButton options=new ArenaOptions.SlateButton())
                using(Form form=new Form())using(ArenaDiscord login=CreateAccountButton())using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer()){
                    ArenaOptions arenaOptions=null;
                    Action updateCaption=null,resize=null;DiscordLogin discordDialog=null;
                    // form is only a borderless, non-top-level host for the login button, so it
                    // can sit inside the foreign window.
                    form.AutoScaleMode=AutoScaleMode.None;form.FormBorderStyle=FormBorderStyle.None;form.TopLevel=false;
                    form.ShowInTaskbar=false;form.BackColor=login.BackColor;form.Controls.Add(login);
                    // Parent first. Otherwise Show transiently realizes the form as its own window,
                    // which momentarily replaces the process foreground window with Pelraren.
                    SetWindowLongPtr(parent,GWL_STYLE,new IntPtr(GetWindowLongPtr(parent,GWL_STYLE).ToInt64()|WS_CLIPCHILDREN));
                    SetParent(form.Handle,parent);
                    // The remaining panels are reparented the same way, before any Show, for the
                    // reason given above.
                    foreach(Form part in new Form[]{view,header,readiness,brand})SetParent(part.Handle,parent);
                    settingsHost.TopLevel=false;settingsHost.FormBorderStyle=FormBorderStyle.None;settingsHost.ShowInTaskbar=false;
                    settingsHost.AutoScaleMode=AutoScaleMode.None;settingsHost.BackColor=form.BackColor;
                    options.Text="⚙";options.Font=new Font("Segoe UI Symbol",18);
                    options.ForeColor=Color.FromArgb(198,216,228);options.BackColor=form.BackColor;
                    options.FlatStyle=FlatStyle.Flat;
                    options.FlatAppearance.BorderSize=0;options.Dock=DockStyle.Fill;
                    options.AccessibleName="Réglages Pelraren";options.Cursor=Cursors.Hand;
                    settingsHost.Controls.Add(options);
                    SetParent(settingsHost.Handle,parent);
                    // Lets the view send synthesized mouse clicks into the parent window through
                    // arenaClick.
                    view.NativeClick=arenaClick;
                    updateCaption=delegate{header.ServerCaption=view.HeaderCaption;header.Invalidate();};
                    view.PageChanged+=delegate{updateCaption();};
                    view.ServerStatusChanged+=delegate{updateCaption();};
                    updateCaption();
                    options.Click+=delegate{
                        // Only one options panel exists at a time; a second click just raises the
                        // existing one.
                        if(arenaOptions!=null&&!arenaOptions.IsDisposed){arenaOptions.BringToFront();return;}
                        arenaOptions=new ArenaOptions(core.StartInfo.WorkingDirectory,delegate{PostMessage(parent,0x0010,IntPtr.Zero,IntPtr.Zero);});
                        arenaOptions.TopLevel=false;SetParent(arenaOptions.Handle,parent);
                        // The panel fills the parent's client area below a fixed 56-pixel strip.
                        // This offset is not scaled like the rest of the layout.
                        Rect c;GetClientRect(parent,out c);arenaOptions.SetBounds(0,56,c.Right,c.Bottom-56);
                        arenaOptions.FormClosed+=delegate{
                            // Disposing and clearing the field lets the next click build a fresh
                            // panel.
                            arenaOptions.Dispose();arenaOptions=null;
                        };
                        arenaOptions.Show();
                        SetWindowPos(arenaOptions.Handle,IntPtr.Zero,0,0,0,0,0x0001|0x0002|0x0010);
                    };
                    login.Click+=delegate{
                        // discordDialog is non-null only while ShowDialog runs, so a repeated
                        // click focuses the open dialog.
                        if(discordDialog!=null){discordDialog.Activate();return;}
                        if(ArenaCompatibility.GameRunning()){
                            MessageBox.Show("Ferme Skyrim avant de changer de compte Discord.","Pelraren");
                            return;
                        }
                        Action<string> sendRefresh=delegate(string refresh){
                            // The callback throws when the process is gone or the post fails, so
                            // the dialog can detect that the hand-off did not happen.
                            if(core.HasExited)throw new InvalidOperationException();
                            // The value is stored before posting so it is in place when the parent
                            // handles the message. It is reset to null on failure so no stale
                            // value lingers.
                            PendingRefresh=refresh;
                            if(!PostMessage(parent,0x0010,IntPtr.Zero,IntPtr.Zero)){PendingRefresh=null;throw new InvalidOperationException();}
                        };
                        // The second delegate tells the dialog whether it may proceed: the process
                        // is still running and ArenaCompatibility.GameRunning is false.
                        using(discordDialog=new DiscordLogin(sendRefresh,
                            delegate{return !core.HasExited&&!ArenaCompatibility.GameRunning();}))discordDialog.ShowDialog(form);
                        discordDialog=null;
                    };
                    // The cached size means the rounded region is rebuilt only when the client
                    // size changes, not on every timer tick.
                    int frameWidth=0,frameHeight=0;resize=delegate{
                        // A failed GetClientRect is treated as the parent window being gone, and
                        // the embedding is closed.
                        Rect c; if(!GetClientRect(parent,out c)){form.Close();return;}
                        int width=c.Right-c.Left,height=c.Bottom-c.Top;
                        if(width!=frameWidth||height!=frameHeight){
                            IntPtr frame=CreateRoundRectRgn(3,3,width-3,height-3,18,18);
                            // On success the window takes over the region handle; only when
                            // SetWindowRgn fails is it deleted here.
                            if(frame!=IntPtr.Zero&&SetWindowRgn(parent,frame,true)==0)DeleteObject(frame);
                            frameWidth=width;frameHeight=height;
                        }
                        // Layout numbers are in 1280-wide units, scaled by client width and
                        // clamped to [0.75, 2.0]. For example, 1920 gives 1.5 (login host at x =
                        // 270), while 800 gives 0.75 and 3000 gives 2.0.
                        float scale=Math.Max(0.75f,Math.Min(2.0f,(c.Right-c.Left)/1280f));
                        brand.SetBounds(0,0,(int)(71*scale),(int)(58*scale));
                        view.SetBounds(0,(int)(58*scale),width,height-(int)(58*scale));
                        header.SetBounds((int)(168*scale),0,(int)(1030*scale),(int)(58*scale));
                        readiness.SetBounds((int)(74*scale),(int)(595*scale),(int)(430*scale),(int)(33*scale));
                        settingsHost.SetBounds((int)(1045*scale),(int)(6*scale),(int)(43*scale),(int)(43*scale));
                        form.SetBounds((int)(180*scale),(int)(10*scale),(int)(40*scale),(int)(38*scale));
                        login.SetBounds(0,0,form.Width,form.Height);
                        // Repeated on every resize so the login host is reordered with the zero
                        // insert-after handle while keeping its position and size.
                        SetWindowPos(form.Handle,IntPtr.Zero,0,0,0,0,0x0001|0x0002|0x0010);
                    };
                    // Closing the host form closes any open options panel or login dialog and ends
                    // this thread's message loop.
                    form.FormClosed+=delegate{if(arenaOptions!=null)arenaOptions.Close();if(discordDialog!=null)discordDialog.Close();Application.ExitThread();};
                    resize();view.Show();header.Show();readiness.Show();brand.Show();form.Show();settingsHost.Show();
                    // Any exception during a tick, as well as process exit, closes the host form
                    // and so tears down the whole embedding.
                    timer.Interval=250;timer.Tick+=delegate{try{if(core.HasExited){form.Close();return;}resize();}catch{form.Close();}};timer.Start();
                    // The loop runs without a main form and ends only through ExitThread.
                    Application.Run();
                }}}
            }catch{}finally{Application.ExitThread();}
        });
        // WinForms needs an STA thread. Marking it as background keeps it from holding the
        // application open.
        t.IsBackground=true;t.SetApartmentState(ApartmentState.STA);t.Start();
    }
    /// <summary>
    /// Renders the non-account button offscreen at 208 by 68 and saves the bitmap to path.
    /// </summary>
    internal static void RenderPreview(string path){
        using(ArenaDiscord button=new ArenaDiscord(false)){
            button.Size=new Size(208,68);
            using(Bitmap b=new Bitmap(208,68)){button.DrawToBitmap(b,new Rectangle(0,0,208,68));b.Save(path);}
        }
    }
    /// <summary>
    /// Field order matches the Win32 RECT layout filled by GetClientRect.
    /// </summary>
    private struct Rect{public int Left,Top,Right,Bottom;}
    [DllImport("user32.dll",CharSet=CharSet.Auto)][return:MarshalAs(UnmanagedType.Bool)]static extern bool EnableWindow(IntPtr window,bool enabled);
    [DllImport("user32.dll")]static extern IntPtr SetParent(IntPtr child,IntPtr parent);
    [DllImport("user32.dll")]static extern bool GetClientRect(IntPtr hwnd,out Rect rect);
    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]static extern IntPtr GetWindowLongPtr(IntPtr h,int index);
    [DllImport("user32.dll",EntryPoint="SetWindowLongPtrW")]static extern IntPtr SetWindowLongPtr(IntPtr h,int index,IntPtr value);
    [DllImport("user32.dll")]static extern bool PostMessage(IntPtr h,uint message,IntPtr w,IntPtr l);
    [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)]static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int w,int height,uint flags);
    [DllImport("gdi32.dll")]static extern IntPtr CreateRoundRectRgn(int left,int top,int right,int bottom,int width,int height);
    [DllImport("gdi32.dll")][return:MarshalAs(UnmanagedType.Bool)]static extern bool DeleteObject(IntPtr handle);
    [DllImport("user32.dll")]static extern int SetWindowRgn(IntPtr hwnd,IntPtr region,bool redraw);
    [DllImport("user32.dll",CharSet=CharSet.Unicode,EntryPoint="SetWindowText")][return:MarshalAs(UnmanagedType.Bool)]static extern bool SetWindowText(IntPtr hWnd,string text);
    [DllImport("user32.dll")]static extern IntPtr GetDlgItem(IntPtr parent,int id);
    private const int GWL_STYLE=-16,WS_CLIPCHILDREN=0x02000000,WM_MOUSEMOVE=0x0200,WM_LBUTTONDOWN=0x0201,WM_LBUTTONUP=0x0202,MK_LBUTTON=0x0001;
    internal const string Invite="https://discord.gg/example-invite";
    /// <summary>
    /// hover drives the highlight in OnPaint; account is fixed at construction; tip is disposed in
    /// Dispose.
    /// </summary>
    private bool hover;private readonly bool account;private readonly ToolTip tip=new ToolTip();
}
}
