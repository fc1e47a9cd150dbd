/*
 * Runs a one-window Windows Forms installer. The window gathers a target folder and a shortcut
 * choice. Clicking the install button copies a launcher executable embedded in this assembly into
 * that folder, can add a desktop shortcut to it, starts it, then closes. The icon, artwork and
 * launcher are all read from the manifest by exact resource name.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.IO;

internal static class Setup {
 /// <summary>
 /// Windows Forms and the folder picker's COM dialog need a single-threaded apartment on the UI
 /// thread.
 /// </summary>
 [STAThread] static void Main(){
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  Application.Run(new SetupWindow());
 }
}
internal sealed class SetupWindow : Form {
 readonly TextBox location = new TextBox(); readonly Button install = new Button(); readonly CheckBox shortcut = new CheckBox();
 public SetupWindow(){
  Text="Install EvvoFen"; ClientSize=new Size(620,470); StartPosition=FormStartPosition.CenterScreen;
  FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; BackColor=Color.FromArgb(20,13,30);
  ForeColor=Color.White; Font=new Font("Segoe UI",10F);
  using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))Icon=new Icon(s);
  var pic=new PictureBox{Left=0,Top=0,Width=620,Height=250,SizeMode=PictureBoxSizeMode.Zoom};
  // A bitmap reads from its stream for as long as it lives, so this stream is left open.
  pic.Image=new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("art.jpg"));
  Controls.Add(pic);
  Controls.Add(new Label{Text="Your ninja world. One small launcher.",Left=24,Top=265,Width=570,Height=30,Font=new Font("Segoe UI",14F,FontStyle.Bold)});
  Controls.Add(new Label{Text="The first launch downloads the core. Extra assets are cached as you play.",Left=24,Top=300,Width=570,Height=25});
  // The default target is a per-user folder under local application data.
  location.SetBounds(24,337,465,27); location.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","EvvoFen"); Controls.Add(location);
  // A subfolder named EvvoFen is always appended to the picked folder, so choosing a drive root
  // or a shared parent never installs loose files into it.
  var browse=new Button{Text="Browse…",Left=500,Top=335,Width=96,Height=29}; browse.Click+=(s,e)=>{using(var f=new FolderBrowserDialog()){f.SelectedPath=location.Text;if(f.ShowDialog(this)==DialogResult.OK)location.Text=Path.Combine(f.SelectedPath,"EvvoFen");}}; Controls.Add(browse);
  shortcut.SetBounds(24,380,280,25); shortcut.Text="Create a desktop shortcut"; shortcut.Checked=true; Controls.Add(shortcut);
  install.SetBounds(405,420,190,32); install.Text="INSTALL & OPEN"; install.ForeColor=Color.Black; install.Click+=(s,e)=>Install(); Controls.Add(install);
 }
 /// <summary>
 /// Every failure, including the deliberate refusal below, ends in the catch and is shown as a
 /// message, so the window stays open for another try.
 /// </summary>
 void Install(){
  try{
   string dir=Path.GetFullPath(location.Text); Directory.CreateDirectory(dir);
   // A folder that already holds any of these three files is refused by throwing, so the message
   // box shows this text.
   if(File.Exists(Path.Combine(dir,"NSCUSTOM.game.exe")) || File.Exists(Path.Combine(dir,"NinjaSage.swf")) || File.Exists(Path.Combine(dir,"EvvoFen.swf"))) throw new Exception("Choose a new folder for this test installer. Your existing installation will keep working.");
   string exe=Path.Combine(dir,"EvvoFen.exe");
   // File.Create replaces an earlier EvvoFen.exe in the same folder instead of failing.
   using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.exe"))using(var outp=File.Create(exe))s.CopyTo(outp);
   Directory.CreateDirectory(Path.Combine(dir,"launcher"));
   if(shortcut.Checked){
    // The shortcut is made through late-bound calls on the Windows Script Host shell object, so no
    // interop assembly is referenced.
    Type t=Type.GetTypeFromProgID("WScript.Shell"); object sh=Activator.CreateInstance(t);
    string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"EvvoFen.lnk");
    object sc=t.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,sh,new object[]{link}); Type st=sc.GetType();
    st.InvokeMember("TargetPath",BindingFlags.SetProperty,null,sc,new object[]{exe}); st.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,sc,new object[]{dir}); st.InvokeMember("Save",BindingFlags.InvokeMethod,null,sc,null);
   }
   // The window closes only after Process.Start returns; if starting throws, the catch runs and
   // Close is skipped.
   ProcessStartInfo psi=new ProcessStartInfo(exe); psi.WorkingDirectory=dir; psi.UseShellExecute=false; Process.Start(psi); Close();
  }catch(Exception ex){MessageBox.Show(this,ex.Message,"EvvoFen setup",MessageBoxButtons.OK,MessageBoxIcon.Information);}
 }
}
