/*
 * Runs the main window: it lays out the character menu, restores leftover sessions and syncs with
 * the server when shown, and then runs the game from Launch. After Launch starts CLIENT.EXE, a 250
 * ms timer calls Tick, which frames the game window, snapshots the character every two seconds and
 * syncs. When the game exits, Tick runs the final save and upload and brings the menu back. The
 * flags busy, syncing, backing and finishing are shared by these paths so that no two of them
 * overlap, and closing the form is refused while any of them is set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Midnight {
 public class Launcher : Form {
  /// <summary>
  /// game is non-null only between a successful start in Launch and the exit cleanup in Tick, and
  /// the F11 key, closing, Launch and Tick all branch on it. seen and lastBackup are reset on each
  /// launch.
  /// </summary>
  Store store; GamePresentation presentation; FlowLayoutPanel gameTools=new FlowLayoutPanel(); DateTime nextSync=DateTime.MinValue; bool syncing, immersive; Rectangle normalBounds; FormWindowState normalState; System.Diagnostics.Process game; CommandKeys keys; string active; bool busy, finishing, backing; DateTime lastBackup; System.Collections.Generic.HashSet<IntPtr> seen=new System.Collections.Generic.HashSet<IntPtr>(); Panel menu=new OrnatePanel(); ComboBox profiles=new ComboBox(); TextBox name=new TextBox(),log=new TextBox(); Label state=new Label(); Timer timer=new Timer();
  public Launcher() {
   Text="Lanvifen launcher"; BackColor=Color.Black; ForeColor=Color.Gainsboro; Font=new Font("Segoe UI",10F); MinimumSize=new Size(960,760); Size=new Size(1280,850); WindowState=FormWindowState.Maximized; BackgroundImageLayout=ImageLayout.Stretch;
   store=new Store(Program.InstallRoot,Log);
   // These are launcher-only conveniences. Do not let font or shortcut
   // shell-API variations break character selection.
   try { DesktopIntegration.InstallFont(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets")); Font=DesktopIntegration.UiFont(12); } catch(Exception ex) { Log(ex.Message); }
   try { DesktopIntegration.Shortcut(store.Root,false); } catch(Exception ex) { Log("Desktop shortcut: "+ex.Message); }
   string ico=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","lanvifen.ico"); if(File.Exists(ico)) Icon=new Icon(ico);
   LoadArt();
   Label banner=new Label{Text="UO LANVIFEN",Font=new Font("Georgia",25F,FontStyle.Bold),ForeColor=Color.FromArgb(211,181,126),BackColor=Color.FromArgb(18,16,18),AutoSize=false,Dock=DockStyle.Top,Height=66,TextAlign=ContentAlignment.MiddleCenter}; Controls.Add(banner);
   string glyph=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","logo.gif");
   if(File.Exists(glyph)){PictureBox mark=new PictureBox{Image=Image.FromFile(glyph),SizeMode=PictureBoxSizeMode.Zoom,Width=62,Dock=DockStyle.Left};banner.Controls.Add(mark);}
   menu.Size=new Size(360,477); menu.BackColor=Color.FromArgb(24,22,27); Controls.Add(menu);
   Label sub=new Label{Text="The old world awakens.\nChoose your character for Britannia.",Location=new Point(18,16),Size=new Size(285,48)};
   menu.Controls.Add(sub);
   profiles.SetBounds(18,76,284,30); profiles.DropDownStyle=ComboBoxStyle.DropDownList; menu.Controls.Add(profiles);
   name.SetBounds(18,120,180,28); menu.Controls.Add(name);
   // The typed name is trimmed only for reselection, so the new profile is selected after the list
   // reloads.
   Button("New",205,118,97,(s,e)=>RunSafe(()=>{store.New(name.Text);RefreshProfiles(name.Text.Trim());name.Clear();}));
   // Selected runs inside RunSafe, so having no profile shows a message instead of throwing out of
   // the click handler.
   Button("Import player.dat",18,162,137,(s,e)=>{using(OpenFileDialog d=new OpenFileDialog{Filter="Player data|*.dat",Title="Import existing player.dat into selected profile"}) if(d.ShowDialog()==DialogResult.OK) RunSafe(()=>{store.Import(Selected(),d.FileName);Log("Imported into "+Selected());});});
   Button("Restore backup",164,162,138,(s,e)=>RunSafe(()=>{string n=Selected();using(OpenFileDialog d=new OpenFileDialog{Filter="Player data|*.dat",InitialDirectory=Path.Combine(store.Profile(n),"Backups")}) if(d.ShowDialog()==DialogResult.OK){store.Restore(n,d.FileName);Log("Restored backup for "+n);}}));
   Button("ENTER BRITANNIA",18,210,284,async(s,e)=>await Launch(),48);
   Button("Settings / hotkeys",18,276,284,(s,e)=>Settings());
   Button("Copy client path",18,320,137,(s,e)=>{Clipboard.SetText(store.Client);Log("Client folder path copied.");});
   Button("Open backups",164,320,138,(s,e)=>System.Diagnostics.Process.Start("explorer.exe",store.Characters));
   Button("CREDITS",18,365,284,(s,e)=>RunSafe(()=>{using(CreditsWindow c=new CreditsWindow(AppDomain.CurrentDomain.BaseDirectory,store.Client))c.ShowDialog(this);}));
   Label note=new Label{Text="THE AWAKENING  •  UO LANVIFEN\nKeep this launcher open while playing.",ForeColor=Color.FromArgb(185,159,116),Location=new Point(18,417),Size=new Size(280,48),TextAlign=ContentAlignment.MiddleCenter};
   menu.Controls.Add(note);
   log.Dock=DockStyle.Bottom; log.Height=48; log.Multiline=true; log.ReadOnly=true; log.ScrollBars=ScrollBars.Vertical; log.BackColor=Color.FromArgb(15,14,17); log.ForeColor=Color.Silver; log.BorderStyle=BorderStyle.None; Controls.Add(log);
   state.Dock=DockStyle.Bottom; state.Height=32; state.BackColor=Color.FromArgb(24,22,27); state.TextAlign=ContentAlignment.MiddleCenter; state.Text="Select a character • F11 toggles the backdrop frame"; Controls.Add(state);
   gameTools.Dock=DockStyle.Bottom; gameTools.Height=42; gameTools.AutoSize=true; gameTools.AutoSizeMode=AutoSizeMode.GrowAndShrink; gameTools.Visible=false; gameTools.BackColor=Color.FromArgb(24,22,27); Controls.Add(gameTools);
   // SavePreferences rewrites the first two tool buttons, so these Sound and Music buttons must
   // stay the first two added.
   AddGameButton("Sound",()=>{store.Config.Sound=!store.Config.Sound;presentation.SetAudio(false,store.Config.Sound);SavePreferences();});
   AddGameButton("Music",()=>{
    bool desired=!store.Config.Music;
    // The new music state is stored only after SetAudio succeeds. On failure music is forced off
    // and saved, and the exception is rethrown so RunSafe reports it.
    try{presentation.SetAudio(true,desired);store.Config.Music=desired;}catch{store.Config.Music=false;SavePreferences();throw;}
    SavePreferences();
   });
   AddGameButton("Font",()=>presentation.Command(40004));
   AddGameButton("Text colour",()=>presentation.Command(40006));
   AddGameButton("Bulletin board",()=>presentation.Command(40112));
   AddGameButton("Fullscreen backdrop",()=>TogglePresentation());
   // This steps to the next screen with wraparound. With three screens and the window on index 2,
   // (2+1)%3 gives 0. The window is un-maximized first so the new Bounds take effect.
   AddGameButton("Next monitor",()=>{Screen[] screens=Screen.AllScreens;int i=Array.IndexOf(screens,Screen.FromControl(this));WindowState=FormWindowState.Normal;Bounds=screens[(i+1)%screens.Length].Bounds;presentation.Recenter();});
   AddGameButton("Recenter",()=>presentation.Recenter());
   // Keeps the menu centred and at least 75 px from the top. For a 1280×850 client and a 360×477
   // menu, it goes to x=(1280-360)/2=460 and y=max(75,(850-477-120)/2)=126.
   Resize+=(s,e)=>menu.Location=new Point((ClientSize.Width-menu.Width)/2,Math.Max(75,(ClientSize.Height-menu.Height-120)/2));
   // F11 toggles the borderless frame only while no game runs. During play, the Fullscreen
   // backdrop button does this through TogglePresentation.
   KeyPreview=true;KeyDown+=(s,e)=>{if(e.KeyCode==Keys.F11 && game==null){FormBorderStyle=FormBorderStyle==FormBorderStyle.None?FormBorderStyle.Sizable:FormBorderStyle.None;WindowState=FormWindowState.Maximized;}};
   LocationChanged+=(s,e)=>{if(presentation!=null)presentation.Recenter();};
   // Closing during play, startup recovery, a snapshot or a sync could cut a save short, so it is
   // cancelled.
   FormClosing+=(s,e)=>{if(game!=null||busy||backing||syncing){e.Cancel=true;MessageBox.Show("Close the game and wait for its backup/update to finish before closing the launcher.");}};
   // This runs after every menu control is added, so all of them move 20 px right.
   foreach(Control control in menu.Controls) control.Left+=20;
   timer.Interval=250; timer.Tick+=async(s,e)=>await Tick();timer.Start();
   RefreshProfiles(null);
   // Leftover updater and store state is recovered off the UI thread before the first sync. The
   // menu stays disabled until this finishes, even if it fails.
   Shown+=async(s,e)=>{
    busy=true;menu.Enabled=false;
    try{
     await Task.Run(()=>{new Updater(store).Recover();store.Recover();});
     Log("Ready for "+store.Shard+". Client folder: "+store.Client);
     await Sync();
    }catch(Exception ex){Log(ex.Message);}finally{busy=false;menu.Enabled=true;}
   };
  }
  void AddGameButton(string text,Action action){OrnateButton b=new OrnateButton{Text=text,AutoSize=true,Height=32,BackColor=Color.FromArgb(55,40,44),ForeColor=Color.White};b.Click+=(s,e)=>RunSafe(action);gameTools.Controls.Add(b);}
  /// <summary>
  /// Both labels are refreshed on every save so they match the saved config.
  /// </summary>
  void SavePreferences(){Disk.Save(Path.Combine(store.Root,"launcher.json"),store.Config);gameTools.Controls[0].Text="Sound: "+(store.Config.Sound?"ON":"OFF");gameTools.Controls[1].Text="Music: "+(store.Config.Music?"ON":"OFF");}
  /// <summary>
  /// The current bounds and state are saved before going borderless over the whole screen, and the
  /// second call restores them.
  /// </summary>
  void TogglePresentation(){if(!immersive){normalBounds=Bounds;normalState=WindowState;WindowState=FormWindowState.Normal;FormBorderStyle=FormBorderStyle.None;Bounds=Screen.FromControl(this).Bounds;}else{FormBorderStyle=FormBorderStyle.Sizable;Bounds=normalBounds;WindowState=normalState;}immersive=!immersive;presentation.Recenter();}
  /// <summary>
  /// nextSync is set before the await, so calls made while this one runs return at once. A success
  /// allows the next sync 5 s later. A failure pushes it to 30 s, so a failure at t=0 means no
  /// retry before t=30.
  /// </summary>
  async Task Sync(){if(syncing || DateTime.UtcNow<nextSync)return;syncing=true;nextSync=DateTime.UtcNow.AddSeconds(5);try{await Task.Run(()=>{store.Register();store.UploadPending();});}catch(Exception ex){nextSync=DateTime.UtcNow.AddSeconds(30);Log("Server backup pending: "+ex.Message);}finally{syncing=false;}}
  /// <summary>
  /// The old backdrop is disposed before the art is reloaded. No art is shown if Config.Artwork is
  /// off or the file is missing.
  /// </summary>
  void LoadArt(){if(BackgroundImage!=null){Image old=BackgroundImage;BackgroundImage=null;old.Dispose();}string art=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","backdrop.png");if(store.Config.Artwork&&File.Exists(art))BackgroundImage=Image.FromFile(art);}
  void Button(string text,int x,int y,int w,EventHandler click,int h=34){OrnateButton b=new OrnateButton{Text=text,BackColor=Color.FromArgb(50,39,44),ForeColor=Color.Gainsboro,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false};b.SetBounds(x,y,w,h);b.Click+=click;menu.Controls.Add(b);}
  /// <summary>
  /// Store and worker tasks call this from background threads, so it re-posts itself to the UI
  /// thread. It does nothing once the form is disposed.
  /// </summary>
  void Log(string s){if(IsDisposed)return;if(InvokeRequired)BeginInvoke(new Action<string>(Log),s);else log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+s+Environment.NewLine);}
  void RunSafe(Action a){try{a();}catch(Exception ex){Log(ex.Message);MessageBox.Show(ex.Message,Text);}}
  string Selected(){if(profiles.SelectedItem==null)throw new IOException("Create or select a character first.");return profiles.SelectedItem.ToString();}
  /// <summary>
  /// If the requested name is missing or null, the first profile is selected, so the list never
  /// shows no selection while profiles exist.
  /// </summary>
  void RefreshProfiles(string n){profiles.Items.Clear();profiles.Items.AddRange(store.Names());if(n!=null)profiles.SelectedItem=n;if(profiles.SelectedIndex<0&&profiles.Items.Count>0)profiles.SelectedIndex=0;}
  /// <summary>
  /// CommandKeys calls this outside the UI flow, so typing is posted to the UI thread. Its errors
  /// are logged instead of thrown.
  /// </summary>
  void TypeCommand(string cmd){BeginInvoke(new Action(()=>{try{if(keys!=null)keys.Type(cmd);}catch(Exception ex){Log(ex.Message);}}));}
  /// <summary>
  /// The config is edited as raw JSON. Settings cannot be opened while a sync is running because
  /// saving replaces store.
  /// </summary>
  void Settings(){if(syncing){Log("Wait for server backup synchronization to finish.");return;}using(Form f=new Form{Text="Launcher settings",Size=new Size(760,580),StartPosition=FormStartPosition.CenterParent,BackColor=Color.FromArgb(24,22,27),ForeColor=Color.Gainsboro}){TextBox edit=new TextBox{Multiline=true,ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,Font=new Font("Consolas",10),Text=Disk.Json.Serialize(store.Config)};TextBox token=new TextBox{Dock=DockStyle.Bottom,UseSystemPasswordChar=true};Label l=new Label{Dock=DockStyle.Bottom,Height=30,Text="Personal backup token (blank keeps existing token):"};Button save=new OrnateButton{Text="Save settings",Dock=DockStyle.Bottom,Height=40,BackColor=Color.FromArgb(50,39,44)};f.Controls.Add(edit);f.Controls.Add(l);f.Controls.Add(token);f.Controls.Add(save);
   save.Click+=(s,e)=>RunSafe(()=>{
    Config c=Disk.Json.Deserialize<Config>(edit.Text);
    // Nothing is written until these checks pass. An empty URL skips its HTTPS check.
    if(c==null||string.IsNullOrWhiteSpace(c.ClientDirectory))throw new Exception("ClientDirectory is required.");
    if(c.ManifestUrl!=""){Net.RequireHttps(c.ManifestUrl);}
    if(c.BackupUrl!=""){Net.RequireHttps(c.BackupUrl);}
    store.CheckNoClient();
    store.Recover();
    Disk.Save(Path.Combine(store.Root,"launcher.json"),c);
    // The old store is replaced by one built on the same root after the new config is on disk. The
    // token is applied to the new store, and a blank token field leaves the existing token in
    // place.
    store=new Store(store.Root,Log);
    if(token.Text.Length>0) store.SetToken(token.Text);
    LoadArt();
    f.Close();
   });f.ShowDialog(this);}}
  async Task Launch()
  {
   // A second click, a running sync or a running game makes this return without doing anything.
   if(busy||syncing||game!=null)return;
   try
   {
    active=Selected();busy=true;menu.Enabled=false;
    // The update, the validation, the pre-launch snapshot and the profile preparation run in that
    // order off the UI thread. If any of them throws, the client is not started.
    await Task.Run(()=>{new Updater(store).Run();ClientContract.Validate(store);store.PreflightSnapshot(active);store.Prepare(active);});System.Diagnostics.ProcessStartInfo start=new System.Diagnostics.ProcessStartInfo(Path.Combine(store.Client,"CLIENT.EXE")){WorkingDirectory=store.Client,UseShellExecute=false};game=System.Diagnostics.Process.Start(start);
    store.Started(active,game);
    presentation=new GamePresentation(game,store.Config,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets"),Log);
    gameTools.Visible=true;gameTools.Enabled=true;SavePreferences();
    // The first periodic snapshot in Tick comes about two seconds after the game starts.
    seen.Clear();lastBackup=DateTime.UtcNow;
    menu.Visible=false;if(BackgroundImage!=null){Image old=BackgroundImage;BackgroundImage=null;old.Dispose();}
    state.Text=active+" • Command hotkeys active only in the game • Close the game to switch characters";
    // Failing to set up hotkeys is only logged, so the game keeps running without them.
    try{keys=new CommandKeys(game.Id,store.Config,TypeCommand);}
    catch(Exception ex){Log("Hotkeys unavailable: "+ex.Message);}
    Log("Playing as "+active+". First-run folder: "+store.Client);
   }
   catch(Exception ex){Log(ex.Message);MessageBox.Show(ex.Message,Text);}
   finally
   {
    // The menu is shown again only if no game process was started.
    busy=false;
    // A failed post launch state must never leave the menu orphaned.
    if(game==null){menu.Enabled=true;menu.Visible=true;}
   }
  }
  async Task Tick()
  {
   // finishing guards the awaits below, because the timer keeps firing while they run and would
   // otherwise start a second shutdown.
   if(game==null||finishing||busy)return;
   if(game.HasExited)
   {
    // Never abandon a live account before its running snapshot or upload has
    // completed.
    if(backing||syncing)return;
    finishing=true;
    if(keys!=null){keys.Dispose();keys=null;}
    // The local end-of-session save must succeed before an upload is tried. An upload failure is
    // only logged, since the data stays pending for a later Sync.
    try{await Task.Run(()=>store.End(active));Log("Character saved and backed up.");
     try{
      await Task.Run(()=>store.UploadPending());
     }catch(Exception ex){Log("Remote backup pending: "+ex.Message);}
    }
    catch(Exception ex){Log("Backup failed; session retained for recovery: "+ex.Message);}finally{
     // This cleanup always runs, so the menu comes back even when the final save fails.
     if(presentation!=null){presentation.Dispose();presentation=null;}gameTools.Visible=false;LoadArt();
     game.Dispose();game=null;finishing=false;menu.Visible=true;menu.Enabled=true;state.Text="Choose a character to return to Britannia.";
    }
    return;
   }
   // The frame is the client area below the top 72 px and above the log, status and tool bars. For
   // an 850 px client, 850-72-48-32-42 leaves 656 px. Math.Max keeps it at least 1.
   try
   {
    // If composition cannot be applied, the timer and backups must still
    // continue.
    Rectangle area=RectangleToScreen(new Rectangle(0,72,ClientSize.Width,Math.Max(1,ClientSize.Height-72-log.Height-state.Height-gameTools.Height)));
    // Arrange also centres the client's other windows in the frame and fills the client's folder
    // dialog with the client path, once per window.
    if(presentation!=null){presentation.Tick(this,area);Windows.Arrange(game.Id,area,store.Client,true,seen);}
   }
   catch(Exception ex)
   {
    // Never fail a backup merely because decorative window composition
    // could not be corrected.
    Log("Window integration disabled; backups remain active: "+ex.Message);
    // The tool buttons call presentation, so they are disabled once it is dropped.
    if(presentation!=null){presentation.Dispose();presentation=null;}gameTools.Enabled=false;
   }
   // The Music label is refreshed on every tick, so changes to store.Config.Music show up without
   // a button press.
   gameTools.Controls[1].Text="Music: "+(store.Config.Music?"ON":"OFF");
   if(!backing && (DateTime.UtcNow-lastBackup).TotalSeconds>=2)
   {
    // lastBackup is stamped before the await, so the next snapshot comes two seconds after this
    // one starts, whatever its length.
    backing=true;lastBackup=DateTime.UtcNow;
    try{await Task.Run(()=>store.Backup(active,false));}
    catch(Exception ex){Log("Snapshot deferred: "+ex.Message);}finally{backing=false;}
    // Sync runs after every snapshot but keeps its own 5 s and 30 s limits, so uploads happen less
    // often than snapshots.
    await Sync();
   }
  }
 }
}
