/*
 * Builds the desktop setup program: a command-line entry point, a fixed-size install window and a
 * control that draws a QR code. Main matches the exact argument count and first token against each
 * mode in turn. The headless verification modes run before visual styles are enabled. The later
 * modes open the install window, render the first-run window to a PNG, check the runtime, or fall
 * back to the interactive first-run window. The install window validates the chosen helper folder
 * on the UI thread, then runs the install on a worker thread and reports the outcome in its status
 * label.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyvoRix {
/// <summary>
/// Every control is built once in the constructor inside a top-down flow panel; the fields keep
/// only the controls that Install and LoadReplyPreference read later.
/// </summary>
public sealed class SetupWindow : Form {
 readonly TextBox helper;
 readonly CheckBox desktop;
 readonly CheckBox startup;
 readonly CheckBox launch;
 readonly CheckBox responseLinks;
 readonly Label status;
 readonly Button install;
 public SetupWindow(){
  Text="Install dornerel";
  Icon=Branding.AppIcon();
  ClientSize=new Size(660,625);
  // Pinning minimum and maximum to the size produced by ClientSize, together with the fixed border
  // and no maximize box, stops the window from being resized.
  MinimumSize=MaximumSize=Size;
  FormBorderStyle=FormBorderStyle.FixedSingle;
  MaximizeBox=false;
  StartPosition=FormStartPosition.CenterScreen;
  BackColor=Branding.Paper;
  Font=new Font("Segoe UI",10F);
  AutoScaleMode=AutoScaleMode.Dpi;
  var p=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(28),FlowDirection=FlowDirection.TopDown,WrapContents=false};
  Controls.Add(p);
  p.Controls.Add(Branding.Text("Meldevio for your PC",23,true));
  p.Controls.Add(Branding.Text("Your current connection, with a desktop home.",11));
  var copy=Branding.Text("Install the desktop app for this Windows account. It reuses your existing Meldevio helper and keeps your iPhone website working.");
  copy.MaximumSize=new Size(585,0);copy.Margin=new Padding(0,10,0,18);p.Controls.Add(copy);
  p.Controls.Add(Branding.Text("Existing Meldevio helper folder",10,true));
  helper=new TextBox{Text=Program.DefaultHelper(),Width=585,AccessibleName="Existing Meldevio helper folder"};p.Controls.Add(helper);
  // The dialog opens at whatever path is in the text box, and it hides the new-folder button
  // because the user must pick an existing helper folder.
  var browse=Branding.Button("Choose folder…");browse.Margin=new Padding(0,8,0,14);browse.Click+=(_,__)=>{using(var dialog=new FolderBrowserDialog()){dialog.Description="Choose the existing pocket-files folder";dialog.SelectedPath=helper.Text;dialog.ShowNewFolderButton=false;if(dialog.ShowDialog(this)==DialogResult.OK)helper.Text=dialog.SelectedPath;}};p.Controls.Add(browse);
  desktop=new CheckBox{Text="Add a desktop shortcut",Checked=true,AutoSize=true};p.Controls.Add(desktop);
  startup=new CheckBox{Text="Start Meldevio and reconnect sharing when I sign in",Checked=false,AutoSize=true};p.Controls.Add(startup);
  launch=new CheckBox{Text="Open Meldevio after installing",Checked=true,AutoSize=true};p.Controls.Add(launch);
  responseLinks=new CheckBox{Text="Include Meldevio preview links in Codex replies",Checked=true,AutoSize=true,Margin=new Padding(3,12,3,3)};p.Controls.Add(responseLinks);
  var optionCopy=Branding.Text("On by default. Adds a phone-friendly link beside PC file links in future Codex replies. Keeps your other instructions; remembers your choice.",9);
  optionCopy.MaximumSize=new Size(570,0);optionCopy.ForeColor=Branding.Muted;p.Controls.Add(optionCopy);
  // The preview-links box follows the folder: each edit to the path re-reads the stored default,
  // which replaces any choice the user made for the previous path.
  helper.TextChanged+=(_,__)=>LoadReplyPreference();
  LoadReplyPreference();
  install=Branding.Button("Install Meldevio",true);install.Margin=new Padding(0,18,0,8);install.Click+=async(_,__)=>await Install();p.Controls.Add(install);
  status=Branding.Text("No administrator access needed. Desktop preview "+Branding.Version+" · unsigned.",9);status.MaximumSize=new Size(585,0);status.ForeColor=Branding.Muted;p.Controls.Add(status);
 }
 /// <summary>
 /// Any failure reading the preference, such as from a partial or missing folder, leaves the box
 /// unchecked rather than surfacing an error.
 /// </summary>
 void LoadReplyPreference(){try{responseLinks.Checked=ResponseLinks.DefaultEnabled(helper.Text);}catch{responseLinks.Checked=false;}}
 async Task Install(){
  // The checkbox states are copied into locals because WinForms controls should only be read on
  // the UI thread, and the worker in Task.Run uses these copies.
  var folder=helper.Text;var desktopOption=desktop.Checked;var startupOption=startup.Checked;var repliesOption=responseLinks.Checked;
  // Loading the settings serves only as a check and its result is discarded; a bad folder returns
  // here before the button is disabled.
  try{HelperSettings.Load(folder);}catch{status.Text="Choose a complete Meldevio helper folder before installing.";return;}
  // Disabling the button blocks a second concurrent install; only the two failure paths below
  // enable it again.
  install.Enabled=false;status.Text="Installing the desktop app. Your existing helper stays in place…";
  // The app is launched only after the install finishes without throwing; a launch that fails
  // leaves the install reported as done.
  try{await Task.Run(()=>InstallEngine.Install(folder,desktopOption,startupOption,repliesOption));status.Text="Installed. Find Meldevio in Start."+(repliesOption?" Preview links are enabled for new Codex chats; reopen existing chats to load the preference.":" Automatic reply links are off.");install.Text="Installed";if(launch.Checked)try{Process.Start(new ProcessStartInfo(Path.Combine(InstallEngine.InstallFolder,"Meldevio.exe")){UseShellExecute=true});}catch{}}
  catch (InvalidOperationException ex){status.Text=ex.Message;install.Enabled=true;}
  catch{status.Text="Installation could not finish. Quit Meldevio from its tray icon if it is open, then retry. Your original helper and files were kept.";install.Enabled=true;}
 }
}
/// <summary>
/// Returns 0 on success and 1 on failure, so scripts can check the exit code of each verification
/// mode.
/// </summary>
public static class SetupProgram {
 [STAThread]public static int Main(string[] args) {
  if (args.Length==2 && args[0]=="--verify-update") {
   try{FirstRun.UpdateHelper(args[1]);return 0;}catch(Exception failure){Console.Error.WriteLine(failure.Message);return 1;}
  }
  if (args.Length==3 && args[0]=="--verify-connection") {
   // The check result is written as UTF-8 without a byte order mark, and here the exception text
   // is dropped rather than printed.
   try{File.WriteAllText(args[2],Json.Encode(FirstRun.Check(args[1])),new UTF8Encoding(false));return 0;}catch(Exception){return 1;}
  }
  if (args.Length==4 && args[0]=="--verify-fresh") {
   // Only the literal value "outputs-only" in the fourth argument sets that flag; any other value
   // leaves it off.
   try{FirstRun.Prepare(args[1],args[2],args[3]=="outputs-only","Meldevio setup test",false);return 0;}catch(Exception failure){Console.Error.WriteLine(failure.Message);return 1;}
  }
  if (args.Length==3 && args[0]=="--verify-package") {
   try{InstallEngine.WritePackage(args[1],args[2]);return 0;}catch{return 1;}
  }
  // Visual styles must be set before the first window is created, which is why the headless modes
  // above return before this point.
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  if (args.Length==1 && args[0]=="--install-desktop") {
   using(var window=new SetupWindow())Application.Run(window);return 0;
  }
  if (args.Length>=2 && args[0]=="--render-preview") {
   using(var window=new FirstRunWindow(null,false)){
    // The window is shown far off-screen so it lays out and paints without appearing, and DoEvents
    // lets pending messages run before the capture.
    window.ShowInTaskbar=false;window.StartPosition=FormStartPosition.Manual;window.Location=new Point(-20000,-20000);window.Show();Application.DoEvents();window.PerformLayout();
    // An optional "--page N" pair after the output path switches the preview to that step before
    // the capture.
    if(args.Length>=4&&args[2]=="--page"){window.PreviewStep(int.Parse(args[3]));Application.DoEvents();window.PerformLayout();}
    // The bitmap covers the whole window size, including its frame, and is saved to the path in
    // the second argument.
    using(var bitmap=new Bitmap(window.Width,window.Height)){window.DrawToBitmap(bitmap,new Rectangle(Point.Empty,window.Size));bitmap.Save(args[1],System.Drawing.Imaging.ImageFormat.Png);}
    window.Close();
   }
   return 0;
  }
  if (args.Length==2 && args[0]=="--verify-runtime") {
   // Progress messages go to standard output and failures to standard error.
   try{RuntimeSetup.Ensure(args[1],message=>Console.WriteLine(message));return 0;}catch(Exception failure){Console.Error.WriteLine(failure.Message);return 1;}
  }
  using(var bootstrap=new FirstRunWindow(null,true)){
   Application.Run(bootstrap);
   if(bootstrap.OpenFilesRequested){
    // A stale install throws so it reaches the same warning as a failed launch. UseShellExecute is
    // false so the executable starts directly with the quoted helper path.
    try{var installed=Path.Combine(InstallEngine.InstallFolder,"Meldevio.exe");if(!InstallEngine.IsCurrent(bootstrap.SelectedHelperDirectory,null))throw new InvalidOperationException();FirstRun.NoLinks(installed);Process.Start(new ProcessStartInfo(installed,"--helper "+HelperController.Quote(bootstrap.SelectedHelperDirectory)){UseShellExecute=false});}
    catch {MessageBox.Show("The desktop app could not be opened. Run Dornerel from your Start menu, or run setup again.","Dornerel",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 1;}
   }
  }
  return 0;
 }
}


/// <summary>
/// Draws a QR matrix given as rows of '0' and '1', and stays hidden while it has no rows.
/// </summary>
internal sealed class WorkspaceQr : Control {
 /// <summary>
 /// Four modules of blank margin on each side are counted when sizing modules, so the code never
 /// touches the control's edge.
 /// </summary>
 const int QuietZone=4;
 string[] rows=new string[0];
 public WorkspaceQr() {Size=new Size(176,176);Margin=new Padding(0,0,18,0);AccessibleRole=AccessibleRole.Graphic;AccessibleName="QR code for this computer’s file library";TabStop=false;DoubleBuffered=true;ResizeRedraw=true;}
 public void SetRows(string[] value) {
  // An empty array is allowed and hides the control. Otherwise the side must fit QR sizes 21 to
  // 177 in steps of 4, with square rows made only of '0' and '1'. For example, 25 passes because
  // (25-21)%4 is 0, while 23 fails.
  if(value.Length!=0&&(value.Length<21||value.Length>177||(value.Length-21)%4!=0||value.Any(row=>row==null||row.Length!=value.Length||row.Any(bit=>bit!='0'&&bit!='1')))) throw new ArgumentException("Invalid workspace QR code.");
  rows=value;Visible=value.Length!=0;Invalidate();
 }
 protected override void OnPaint(PaintEventArgs e) {
  // The module size is the shorter side divided by the size plus both quiet zones, using integer
  // division. For 176 pixels and 25 rows, 176/33 gives 5. A result of 0 leaves the control plain
  // white.
  e.Graphics.Clear(Color.White);if(rows.Length==0)return;int size=rows.Length;int module=Math.Min(ClientSize.Width,ClientSize.Height)/(size+(QuietZone*2));if(module==0)return;
  // Centering splits the leftover space, so with 25 rows of 5 pixels, (176-125)/2 gives 25 pixels
  // of offset.
  int left=(ClientSize.Width-(size*module))/2;int top=(ClientSize.Height-(size*module))/2;
  // Dark modules in the three 7x7 corner finder squares (top-left, top-right, bottom-left) are
  // painted blue, and all other dark modules use the ink colour.
  using(var ink=new SolidBrush(Branding.Ink))using(var blue=new SolidBrush(Branding.Blue))for(int y=0;y<size;y++)for(int x=0;x<size;x++){if(rows[y][x]=='1'){bool finder=x<7&&y<7||x>=size-7&&y<7||x<7&&y>=size-7;e.Graphics.FillRectangle(finder?blue:ink,left+(x*module),top+(y*module),module,module);}}
 }
}
}
