/*
 * Runs the Chess Academy installer either from the command line or through a Windows Forms window.
 * With "--verify" it only checks the package; with "--install-to" and a folder it installs quietly
 * without a Start shortcut. Otherwise the window collects a folder and options, then runs
 * SetupFiles.Install on a worker thread. Progress messages come back to the status label through
 * an IProgress callback. The running and installed flags block a second install, block closing
 * during work, and decide what the Cancel/Finish button does.
 */
using System; using System.Drawing; using System.IO; using System.Threading.Tasks; using System.Windows.Forms;
static class SetupProgram{[STAThread]static int Main(string[] args){
// Any exception during verification becomes exit code 1, and no message is written.
if(args.Length==1&&args[0]=="--verify"){try{SetupFiles.VerifyPackage();return 0;}catch{return 1;}}
// Install failures print only the exception message to standard error and return 1.
if(args.Length==2&&args[0]=="--install-to"){try{SetupFiles.Install(new QuietProgress(),false,args[1]);return 0;}catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}}
Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SetupWindow());return 0;}
/// <summary>
/// Discards progress so the headless install prints nothing while it works.
/// </summary>
sealed class QuietProgress:IProgress<string>{public void Report(string message){}}}
sealed class SetupWindow:Form{
readonly Label status;readonly Button install,finish;readonly CheckBox startMenu,launch;readonly TextBox destination;readonly Button browse;
/// <summary>
/// installedTo holds the folder returned by Install, which StartGame later uses as both the launch
/// path base and the working directory.
/// </summary>
string installedTo;bool running;bool installed;
public SetupWindow(){
Text="Chess Academy Setup";Width=655;Height=475;StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.Dpi;MaximizeBox=false;
var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(22),AutoScroll=true};
p.Controls.Add(new Label{Text="Install Chess Academy",AutoSize=true,Font=new Font(SystemFonts.MessageBoxFont.FontFamily,18,FontStyle.Bold)});
p.Controls.Add(new Label{Text="Setup includes the Microsoft WebView2 Runtime for PCs that need it.",AutoSize=true,MaximumSize=new Size(525,0),Margin=new Padding(3,12,3,6)});
p.Controls.Add(new Label{Text="Choose a folder for the executable, DLLs, and game files. Academy progress stays in your Windows profile.",AutoSize=true,MaximumSize=new Size(570,0),Margin=new Padding(3,0,3,10)});
p.Controls.Add(new Label{Text="&Install folder",AutoSize=true});
var folder=new FlowLayoutPanel{AutoSize=true,WrapContents=false};
destination=new TextBox{Text=SetupFiles.DefaultTarget,Width=455,AccessibleName="Install folder"};
// The dialog preselects the current text only if that folder exists, and the picked folder passes
// through SuggestTarget before it is shown.
browse=new Button{Text="&Browse…",AutoSize=true};browse.Click+=(s,e)=>{using(var dlg=new FolderBrowserDialog{Description="Choose an empty folder for Chess Academy, or select a parent folder to create a Chess Academy folder.",ShowNewFolderButton=true}){if(Directory.Exists(destination.Text))dlg.SelectedPath=destination.Text;if(dlg.ShowDialog(this)==DialogResult.OK)destination.Text=SetupFiles.SuggestTarget(dlg.SelectedPath);}};
folder.Controls.Add(destination);folder.Controls.Add(browse);p.Controls.Add(folder);
startMenu=new CheckBox{Text="Add a Chess Academy shortcut to Start",Checked=true,AutoSize=true};
launch=new CheckBox{Text="Open Chess Academy when setup finishes",Checked=true,AutoSize=true};
p.Controls.Add(startMenu);p.Controls.Add(launch);
status=new Label{Text="Ready to install.",AccessibleName="Installation status",AutoSize=true,MaximumSize=new Size(525,0),Margin=new Padding(3,12,3,10)};
p.Controls.Add(status);
var actions=new FlowLayoutPanel{AutoSize=true};install=new Button{Text="&Install",AutoSize=true};finish=new Button{Text="&Cancel",AutoSize=true};actions.Controls.Add(install);actions.Controls.Add(finish);p.Controls.Add(actions);
Controls.Add(p);AcceptButton=install;CancelButton=finish;
// After a successful install, the same button launches the game when the launch box is checked,
// and otherwise just closes.
finish.Click+=(s,e)=>{if(installed&&launch.Checked)StartGame();else Close();};install.Click+=async(s,e)=>await Install();
// Refuses every close while an install runs, including Escape through CancelButton and the title
// bar.
FormClosing+=(s,e)=>{if(running)e.Cancel=true;};
}
async Task Install(){
// The shortcut choice and folder are read here on the UI thread, because the worker must not touch
// controls. The Progress object is created here so that Report runs back on this thread.
if(running||installed)return;running=true;install.Enabled=false;finish.Enabled=false;startMenu.Enabled=false;destination.Enabled=false;browse.Enabled=false;bool shortcut=startMenu.Checked;var progress=new Progress<string>(Report);
// On failure the inputs are re-enabled for a retry, and the finally block always clears running.
try{var selected=destination.Text;
try{string path=await Task.Run(()=>SetupFiles.Install(progress,shortcut,selected));installedTo=path;installed=true;status.Text="Chess Academy is installed in "+installedTo+".";finish.Text="&Finish";AcceptButton=finish;}
catch(Exception e){status.Text=e.Message;install.Enabled=true;startMenu.Enabled=true;destination.Enabled=true;browse.Enabled=true;}}
finally{running=false;finish.Enabled=true;if(installed)finish.Focus();else install.Focus();}}
/// <summary>
/// The window closes only if the process starts; otherwise it stays open to show the error.
/// </summary>
void StartGame(){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SetupFiles.AppPath(installedTo)){UseShellExecute=true,WorkingDirectory=installedTo});Close();}catch(Exception e){status.Text="Chess Academy is installed, but could not open. "+e.Message;}}
void Report(string message)=>status.Text=message;
}
