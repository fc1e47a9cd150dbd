/*
 * Hosts the launcher's single fixed-size window: it paints the backdrop and progress bar, runs
 * updates through Updater on a worker task, and starts the game process. The constructor wires
 * every event. Update and StartGame share the busy, closing and game fields, which decide whether
 * buttons are enabled and whether closing the form hides it to the tray or really closes it.
 * Progress arrives from the updater's thread through Report and is marshalled back with
 * BeginInvoke before SetProgress touches any control. News and the online count are refreshed when
 * the window is first shown and then on a one-minute timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace EvvoFen {
 public sealed class LauncherWindow:Form {
  /// <summary>
  /// In preview mode the Transport works in a temp folder instead of root, and the play, repair and
  /// timer paths return early, so the window can be shown without touching the install.
  /// </summary>
  string root;Settings settings;bool preview;Image art;Updater updater;Transport net;
  ThemeButton play=new ThemeButton{Text="PLAY",Primary=true},repair=new ThemeButton{Text="REPAIR"},options=new ThemeButton{Text="SETTINGS"};
  Label status=new Label(),detail=new Label(),newsHeading=new Label(),online=new Label();RichTextBox news=new RichTextBox();
  /// <summary>
  /// busy is true while Update runs and blocks a second update and closing the form; closing is set
  /// only when a newer launcher has been started, so the close that follows is not turned into
  /// hiding in the tray.
  /// </summary>
  NotifyIcon tray=new NotifyIcon();ProgressInfo progress=new ProgressInfo{message="Welcome to EvvoFen"};bool busy,closing;Process game;
  /// <summary>
  /// onlineCount stays null until a payload gives a valid count; lastProgress timestamps the last
  /// forwarded progress report for throttling; the timer interval is 60000 ms, one refresh a
  /// minute.
  /// </summary>
  CacheBridge bridge;DiscordPresence presence;int? onlineCount;DateTime lastProgress;System.Windows.Forms.Timer statusTimer=new System.Windows.Forms.Timer{Interval=60000};
  public LauncherWindow(string root,Settings settings,bool preview,bool autoPlay=false){this.root=root;this.settings=settings;this.preview=preview;net=new Transport(preview?Path.Combine(Path.GetTempPath(),"evvofen-preview"):root);updater=new Updater(root,settings,net);
   // Setting MinimumSize and MaximumSize to the same Size locks the window at 1100x720, which the
   // hard-coded pixel layout in OnPaint relies on.
   Text="EvvoFen Launcher";ClientSize=new Size(1100,720);MinimumSize=Size;MaximumSize=Size;FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(13,10,23);ForeColor=Color.White;DoubleBuffered=true;AutoScaleMode=AutoScaleMode.Dpi;
   art=new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("art.jpg"));
   using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))Icon=new Icon(s);
   status.SetBounds(30,585,1005,27);status.Font=new Font("Segoe UI",13,FontStyle.Bold);status.BackColor=Color.FromArgb(17,12,27);status.Text=progress.message;Controls.Add(status);
   detail.SetBounds(30,698,1035,18);detail.Font=new Font("Segoe UI",9);detail.ForeColor=Color.FromArgb(192,180,197);detail.BackColor=Color.FromArgb(17,12,27);Controls.Add(detail);
   play.SetBounds(812,621,256,57);repair.SetBounds(650,621,150,57);options.SetBounds(488,621,150,57);Controls.AddRange(new[]{play,repair,options});
   newsHeading.SetBounds(34,425,340,23);newsHeading.UseMnemonic=false;newsHeading.Text="NEWS & PATCH NOTES";newsHeading.Font=new Font("Segoe UI",10,FontStyle.Bold);newsHeading.ForeColor=Color.FromArgb(255,203,97);newsHeading.BackColor=Color.FromArgb(24,15,37);Controls.Add(newsHeading);
   news.SetBounds(34,454,365,102);news.BorderStyle=BorderStyle.None;news.ReadOnly=true;news.BackColor=Color.FromArgb(24,15,37);news.ForeColor=Color.FromArgb(232,224,238);news.Font=new Font("Segoe UI",10f);news.DetectUrls=false;news.Text="News will appear here when it is published.";news.ScrollBars=RichTextBoxScrollBars.Vertical;Controls.Add(news);
   online.SetBounds(835,17,232,24);online.Text="EVVOFEN";online.TextAlign=ContentAlignment.MiddleRight;online.Font=new Font("Segoe UI",10,FontStyle.Bold);online.BackColor=Color.FromArgb(17,12,27);Controls.Add(online);
   tray.Icon=Icon;tray.Text="EvvoFen";tray.DoubleClick+=delegate{Show();WindowState=FormWindowState.Normal;Activate();};tray.ContextMenuStrip=new ContextMenuStrip();tray.ContextMenuStrip.Items.Add("Open launcher",null,delegate{Show();WindowState=FormWindowState.Normal;Activate();});
   play.Click+=async delegate{if(preview)return;if(updater.CanPlay)StartGame();else await Update(false,true);};repair.Click+=async delegate{if(!preview)await Update(true);};options.Click+=delegate{ShowSettings();};
   // Report runs on the updater's thread: a report is dropped if it arrives under 90 ms after the
   // last forwarded one with the same message, so a changed message always gets through; it is
   // posted only once the handle exists. On Shown the news fetch starts at the same time as the
   // update, and the game auto-starts afterwards if it was not yet playable or autoPlay was
   // requested.
   updater.Report=p=>{if((DateTime.UtcNow-lastProgress).TotalMilliseconds<90&&p.message==progress.message)return;lastProgress=DateTime.UtcNow;if(IsHandleCreated)BeginInvoke(new Action(()=>SetProgress(p)));};Shown+=async delegate{if(preview){SetProgress(new ProgressInfo{message="Ready to play",done=1,total=1});detail.Text="Your game is up to date.";return;}bool autoPlayAfterUpdate=!updater.CanPlay||autoPlay;Task newsTask=RefreshNews();await Update(false,autoPlayAfterUpdate);await newsTask;};statusTimer.Tick+=async delegate{await RefreshNews();};if(!preview)statusTimer.Start();
   // While the game runs, closing only hides the window into the tray; while an update is busy the
   // close is cancelled outright; otherwise bridge, presence, tray, timer and art are disposed.
   FormClosing+=delegate(object s,FormClosingEventArgs e){if(!closing&&game!=null&&!game.HasExited){e.Cancel=true;Hide();tray.Visible=true;return;}if(busy){e.Cancel=true;return;}if(bridge!=null)bridge.Dispose();if(presence!=null)presence.Dispose();tray.Dispose();statusTimer.Dispose();art.Dispose();};
  }
  /// <summary>
  /// The bar fill is done/total clamped to 1, so done=3, total=4 paints 777 of the 1036 track
  /// pixels; total 0 paints no fill.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(art,new Rectangle(0,0,1100,619));using(var b=new SolidBrush(Color.FromArgb(215,17,12,27)))e.Graphics.FillRectangle(b,0,0,1100,54);using(var f=new Font("Segoe UI",10,FontStyle.Bold))e.Graphics.DrawString("EVVOFEN   /   WINDOWS CLIENT",f,Brushes.White,29,20);using(var b=new SolidBrush(Color.FromArgb(244,24,15,37)))e.Graphics.FillRectangle(b,24,412,386,155);using(var b=new SolidBrush(Color.FromArgb(17,12,27)))e.Graphics.FillRectangle(b,0,574,1100,146);using(var p=new Pen(Color.FromArgb(127,77,138)))e.Graphics.DrawLine(p,0,574,1100,574);using(var b=new SolidBrush(Color.FromArgb(48,34,59)))e.Graphics.FillRectangle(b,30,684,1036,6);double fraction=progress.total>0?Math.Min(1,(double)progress.done/progress.total):0;if(fraction>0)using(var b=new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(30,684,1036,6),Color.FromArgb(222,88,36),Color.FromArgb(255,215,93),0f)){e.Graphics.FillRectangle(b,30,684,(float)(1036*fraction),6);}using(var f=new Font("Segoe UI",9))using(var b=new SolidBrush(Color.FromArgb(185,170,194)))e.Graphics.DrawString(game!=null&&!game.HasExited?"Your adventure is running":"Launcher 2.0  •  Automatic updates",f,b,32,641);}
  /// <summary>
  /// Byte counts are shown in MB by dividing by 1048576, so done=5242880 reads 5.0 MB; with no
  /// total only the file name is shown.
  /// </summary>
  void SetProgress(ProgressInfo p){progress=p;status.Text=p.message;detail.Text=p.total>0?string.Format("{0}   {1}/{2} files   {3:0.0} / {4:0.0} MB   {5:0.0} MB/s",p.file,p.filesDone,p.filesTotal,p.done/1048576.0,p.total/1048576.0,p.bytesPerSecond/1048576.0):p.file;Invalidate();}
  /// <summary>
  /// Only one update runs at a time; a second call while busy returns at once without waiting. If
  /// the downloaded EvvoFen.exe differs by hash from the running launcher, the new one is started
  /// with this process id so it can wait for it to exit, and closing is set first so the close is
  /// not diverted to the tray.
  /// </summary>
  async Task Update(bool full,bool startWhenReady=false){if(busy)return;busy=true;play.Enabled=repair.Enabled=options.Enabled=false;bool ready=false;try{await Task.Run(delegate{return updater.Run(full);});ready=true;SetProgress(new ProgressInfo{message="Ready to play",done=1,total=1});detail.Text="Your game is up to date.";string candidate=Path.Combine(root,"EvvoFen.exe");if(File.Exists(candidate)&&Paths.Hash(candidate)!=Paths.Hash(Assembly.GetExecutingAssembly().Location)){closing=true;Process.Start(new ProcessStartInfo(candidate,"--wait-for "+Process.GetCurrentProcess().Id+(startWhenReady?" --play":"")){WorkingDirectory=root,UseShellExecute=false});busy=false;Close();return;}}catch(Exception ex){SetProgress(new ProgressInfo{message=updater.CanPlay?"Update unavailable · installed game is ready":"Download not ready",file=ex.Message});try{Paths.AtomicText(Path.Combine(updater.State,"last-error.txt"),DateTime.UtcNow.ToString("o")+" "+ex.Message);}catch{}}finally{busy=false;play.Enabled=true;repair.Enabled=true;options.Enabled=true;play.Text=updater.CanPlay?"PLAY":"DOWNLOAD & PLAY";}if(ready&&startWhenReady&&!closing)StartGame();}
  /// <summary>
  /// Refuses a second launch while the game still runs; Recover runs before the CanPlay check. The
  /// cache is trimmed before launch and again after exit. The Exited handler runs on a pool thread,
  /// so cleanup is posted to the UI thread, where bridge, presence and game are released and the
  /// window comes back from the tray. On any failure a bridge already created is disposed and the
  /// message is shown in the status line.
  /// </summary>
  void StartGame(){try{if(game!=null&&!game.HasExited){status.Text="EvvoFen is already running.";return;}updater.Recover();if(!updater.CanPlay)throw new Exception("Download the core before playing.");string cacheRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EvvoFen","cache");var cache=new AssetCache(root,cacheRoot,settings,net);cache.Trim();bridge=new CacheBridge(root,cache,settings);game=Process.Start(new ProcessStartInfo(Path.Combine(root,"NSCUSTOM.game.exe")){WorkingDirectory=root,UseShellExecute=false});game.EnableRaisingEvents=true;presence=new DiscordPresence(settings,game.Id,delegate{return onlineCount;},"discord-ipc-");game.Exited+=delegate{if(IsHandleCreated)BeginInvoke(new Action(delegate{bridge.Dispose();bridge=null;presence.Dispose();presence=null;game.Dispose();game=null;try{cache.Trim();}catch(IOException){}catch(UnauthorizedAccessException){}repair.Enabled=true;options.Enabled=true;play.Text="PLAY";status.Text="Ready to play";Show();WindowState=FormWindowState.Normal;tray.Visible=false;Invalidate();}));};play.Text="RUNNING";repair.Enabled=false;options.Enabled=false;status.Text="Enjoy EvvoFen";tray.Visible=true;WindowState=FormWindowState.Minimized;}catch(Exception ex){if(bridge!=null){bridge.Dispose();bridge=null;}status.Text=ex.Message;}}
  /// <summary>
  /// Accepts either a list under "news" or "items" or a single object with a "title"; at most eight
  /// entries are kept and the joined text is cut to 12000 characters. If nothing is found, or any
  /// step throws, the previous news text stays. The same payload may also carry the online count.
  /// </summary>
  async Task RefreshNews(){try{var d=await Task.Run(delegate{return Json.Parse<Dictionary<string,object>>(net.Text(Paths.Https(settings.newsUrl),262144));});object items;var lines=new List<string>();if((d.TryGetValue("news",out items)||d.TryGetValue("items",out items))&&items is System.Collections.IEnumerable){foreach(var i in (System.Collections.IEnumerable)items){var it=i as Dictionary<string,object>;if(it!=null){lines.Add(Value(it,"title")+"\n"+Value(it,"body"));if(lines.Count>=8)break;}}}else if(d.ContainsKey("title"))lines.Add(Value(d,"title")+"\n"+Value(d,"body"));if(lines.Count>0)news.Text=string.Join("\n\n",lines).Substring(0,Math.Min(12000,string.Join("\n\n",lines).Length));ReadCount(d);}catch{}
   // A separate count endpoint is queried only when configured; if it fails, the count is cleared
   // even if the news payload had just set it.
   if(settings.onlineCountUrl!="")try{var d=await Task.Run(delegate{return Json.Parse<Dictionary<string,object>>(net.Text(Paths.Https(settings.onlineCountUrl),16384));});ReadCount(d);}catch{onlineCount=null;}
   // Without a known count the label falls back to the plain title; N0 adds group separators, so
   // 1234 shows as 1,234 in an English culture.
   online.Text=onlineCount.HasValue?onlineCount.Value.ToString("N0")+" PLAYERS ONLINE":"EVVOFEN";}
  static string Value(Dictionary<string,object> d,string key){object v;return d.TryGetValue(key,out v)?Convert.ToString(v):"";}
  /// <summary>
  /// Takes "online" first, then "onlinePlayers", and parses its text form, so both 42 and "42"
  /// count; values that don't parse or fall outside 0 to 1000000 leave the previous count
  /// unchanged.
  /// </summary>
  void ReadCount(Dictionary<string,object> d){object v;if((d.TryGetValue("online",out v)||d.TryGetValue("onlinePlayers",out v))){int n;if(int.TryParse(Convert.ToString(v),out n)&&n>=0&&n<=1000000)onlineCount=n;}}
  /// <summary>
  /// The cache limit spinner runs from 256 to 16384 MB in steps of 256; the local named presence is
  /// the checkbox and hides the field of the same name inside this method.
  /// </summary>
  void ShowSettings(){using(var f=new Form{Text="EvvoFen settings",ClientSize=new Size(440,310),AutoScaleMode=AutoScaleMode.Dpi,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=BackColor,ForeColor=Color.White,Font=new Font("Segoe UI",10f)}){var warmup=new CheckBox{Text="Warm up assets while in the village",Checked=settings.warmAssets,Left=24,Top=25,Width=390};var presence=new CheckBox{Text="Show Playing EvvoFen in Discord",Checked=settings.discordPresence,Left=24,Top=60,Width=390};var mb=new NumericUpDown{Minimum=256,Maximum=16384,Increment=256,Value=settings.cacheLimitMB,Left=250,Top=110,Width=145};
   f.Controls.Add(new Label{Text="Asset cache limit (MB)",Left=24,Top=113,Width=220});f.Controls.Add(new Label{Text="Automatic cleanup before play and after closing.\r\nLeast-used files are removed if the cache exceeds this limit.",Left=24,Top=148,Width=390,Height=55,ForeColor=Color.FromArgb(196,185,207)});
   // The cache folder is created first so the shell always has an existing folder to open.
   var open=new Button{Text="Open cache folder",Left=24,Top=216,Width=175,Height=34};open.Click+=delegate{string d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EvvoFen","cache");Directory.CreateDirectory(d);Process.Start(new ProcessStartInfo(d){UseShellExecute=true});};
   // Changes are applied and written only when Save closes the dialog and the window is not in
   // preview mode; just these three preferences go to preferences.json in the updater's state
   // folder.
   var save=new Button{Text="Save",Left=300,Top=258,Width=95,Height=34,DialogResult=DialogResult.OK};f.Controls.AddRange(new Control[]{warmup,presence,mb,open,save});f.AcceptButton=save;if(f.ShowDialog(this)==DialogResult.OK&&!preview){settings.warmAssets=warmup.Checked;settings.discordPresence=presence.Checked;settings.cacheLimitMB=(int)mb.Value;Json.Save(Path.Combine(updater.State,"preferences.json"),new{warmAssets=settings.warmAssets,discordPresence=settings.discordPresence,cacheLimitMB=settings.cacheLimitMB});}}}
 }
}
