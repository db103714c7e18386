/*
 * Xunit tests that drive InstallWindow through its controls by index: 4 is the desktop shortcut
 * box, 5 the status text and 7 the action button. They set or clear the runtime's pv registry
 * value before each run. They confirm the installed app started by killing it with pkill, which
 * also stops it before the next test.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Win32;
using RustRelay;
using Xunit;

public class SetupTests {
 const string Runtime=@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
 static readonly Assembly Setup=typeof(SetupProgram).Assembly;
 /// <summary>
 /// Patching once for the class makes Type.GetTypeFromProgID("WScript.Shell") return the Shell
 /// type, so the setup's shortcut code runs without COM activation.
 /// </summary>
 static SetupTests(){ WindowsShell.Launcher.Patch(); }

 /// <summary>
 /// With null the key is only deleted, so the runtime looks missing. With a version it is written
 /// as pv, so the runtime looks installed.
 /// </summary>
 static void Register(string pv){
  Registry.CurrentUser.DeleteSubKeyTree(Runtime,false);
  if(pv!=null) using(var key=Registry.CurrentUser.CreateSubKey(Runtime)) key.SetValue("pv",pv);
 }
 /// <summary>
 /// If the key is absent, key is null and this throws, failing the test.
 /// </summary>
 static string Pv(){ using(var key=Registry.CurrentUser.OpenSubKey(Runtime)) return (string)key.GetValue("pv"); }
 static Form Open(string origin,Assembly setup=null){
  // Puts a Windows Forms synchronization context on the test thread, so work the form posts back
  // runs when Until calls Application.DoEvents.
  SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
  // Creating InstallWindow by reflection lets the same helper open windows from recompiled variant
  // assemblies.
  var form=(Form)Activator.CreateInstance((setup??Setup).GetType("RustRelay.InstallWindow"),origin);
  form.Show(); return form;
 }
 static void Until(Func<bool> done){
  // Polls up to 3000 times, 20 ms apart (about 60 seconds), pumping messages each time.
  for(int i=0;i<3000;i++){ if(done()) return; Application.DoEvents(); Thread.Sleep(20); }
  throw new TimeoutException();
 }
 static void Click(Form form){
  var button=form.Controls[7]; ((Button)button).PerformClick();
  // Returns once the form has closed itself or the button is enabled again.
  Until(()=>form.IsDisposed || button.Enabled);
 }
 // Kills the origin's installed app, which Install or the button started.
 static bool Started(string origin){
  // pkill -f matches the full command line against the installed exe path. It exits 0 only if some
  // process matched, so Started is true only while the app was running.
  var kill=Process.Start(new ProcessStartInfo("pkill","-f "+Path.Combine(Shared.InstalledFolder(origin),"RustRelay.exe")){UseShellExecute=false});
  kill.WaitForExit(); return kill.ExitCode==0;
 }
 static string Link(Environment.SpecialFolder where,string origin)=>Path.Combine(Environment.GetFolderPath(where),SetupProgram.ShortcutName(origin));

 [Fact]
 public void StartOpensTheWindowForTheBakedInSite(){
  Form form=null; string texts=null;
  EventHandler idle=null;
  // The handler unsubscribes first so it runs once. It reads the texts of the newest form's
  // controls, then closes it, which ends Application.Run in Main.
  idle=(s,e)=>{ Application.Idle-=idle; form=Application.OpenForms[Application.OpenForms.Count-1];
   texts=string.Join("\n",form.Controls.Cast<Control>().Select(c=>c.Text)); form.Close(); };
  Application.Idle+=idle;
  SetupProgram.Main(new string[0]);
  Assert.Contains("Сайт приложения: "+SetupProgram.Origin,texts);
  Assert.NotNull(form.Icon);
 }

 [Fact]
 public void InstallRunsEveryStepThenStartsTheAppAndCloses(){
  const string origin="https://full.example";
  Register(null);
  var form=Open(origin); Click(form);
  Until(()=>Started(origin));
  Assert.True(form.IsDisposed);
  Assert.NotNull(Pv());
  string folder=Shared.InstalledFolder(origin);
  using(var zip=new ZipArchive(Setup.GetManifestResourceStream("payload.zip")))
   foreach(var entry in zip.Entries) using(var data=new MemoryStream()){ entry.Open().CopyTo(data); Assert.Equal(data.ToArray(),File.ReadAllBytes(Path.Combine(folder,entry.Name))); }
  Assert.Equal("{\"origin\":\""+origin+"\"}",File.ReadAllText(Path.Combine(folder,"site.json")));
  // Uninstall.exe must be a byte copy of the setup itself, so it reads the same Origin.
  Assert.Equal(File.ReadAllBytes(Setup.Location),File.ReadAllBytes(Path.Combine(folder,"Uninstall.exe")));
  foreach(var where in new[]{Environment.SpecialFolder.Programs,Environment.SpecialFolder.DesktopDirectory})
   Assert.Contains("TargetPath="+Path.Combine(folder,"RustRelay.exe"),File.ReadAllText(Link(where,origin)));
  using(var key=Registry.CurrentUser.OpenSubKey(SetupProgram.RegistryPath(origin))){
   // The quoted path lets the uninstall test split on '"' into path and argument.
   Assert.Equal("\""+Path.Combine(folder,"Uninstall.exe")+"\" --uninstall",key.GetValue("UninstallString"));
   Assert.Equal("Rust Relay — full.example",key.GetValue("DisplayName"));
  }
 }

 [Fact]
 public void RegisteredRuntimeSkipsTheBootstrapperAndUncheckedBoxTheDesktopShortcut(){
  const string origin="https://skip.example";
  Register("1.2.3.4");
  var form=Open(origin); ((CheckBox)form.Controls[4]).Checked=false; Click(form);
  Until(()=>Started(origin));
  // The unchanged pv shows the bootstrapper did not run.
  Assert.Equal("1.2.3.4",Pv());
  Assert.True(File.Exists(Link(Environment.SpecialFolder.Programs,origin)));
  Assert.False(File.Exists(Link(Environment.SpecialFolder.DesktopDirectory,origin)));
 }

 // Builds the setup's sources again, under a new assembly name, with one embedded file replaced.
 static Assembly Variant(string name,Action<string> write){
  // A fresh id in both folder and assembly name lets each variant load beside the original.
  string id=Guid.NewGuid().ToString("N"), dir=Path.Combine(Path.GetTempPath(),id); Directory.CreateDirectory(dir);
  foreach(var resource in new[]{"app.ico","payload.zip","webview-bootstrap.exe"}.Where(r=>r!=name))
   using(var file=File.Create(Path.Combine(dir,resource))) Setup.GetManifestResourceStream(resource).CopyTo(file);
  write(Path.Combine(dir,name));
  var options=new CompilerParameters("System System.Core System.Windows.Forms System.Drawing System.IO.Compression System.Web.Extensions Microsoft.CSharp".Split().Select(a=>a+".dll").ToArray(),Path.Combine(dir,"Setup"+id+".exe"));
  options.EmbeddedResources.AddRange(Directory.GetFiles(dir));
  // Setup.Location is a file path, so the first ".." drops the file name. An empty Errors list
  // means the build succeeded.
  Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromFile(options,Directory.GetFiles(Path.Combine(Setup.Location,"../../../../../src"),"*.cs")).Errors);
  return Assembly.LoadFrom(options.OutputAssembly);
 }
 /// <summary>
 /// Entries are empty, and repeated names give duplicate entries.
 /// </summary>
 static Action<string> Zip(params string[] names)=>path=>{ using(var zip=ZipFile.Open(path,ZipArchiveMode.Create)) foreach(var name in names) zip.CreateEntry(name); };

 [Fact]
 public void FailuresShowTheirTextAndLeaveTheControlsUsable(){
  const string origin="https://fail.example";
  Action<Assembly,string> fails=(setup,text)=>{
   var form=Open(origin,setup); Click(form);
   Assert.StartsWith(text,form.Controls[5].Text);
   Assert.True(form.Controls[4].Enabled && form.Controls[7].Enabled);
   form.Close();
  };
  Register(null);
  // This bootstrapper exits without writing pv, so the runtime still looks missing.
  fails(Variant("webview-bootstrap.exe",path=>new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(null,path,false){GenerateExecutable=true},"class P{static void Main(){}}")),"Microsoft WebView2 не установлен.");
  Register("1.2.3.4");
  // The three payloads give an unexpected name, a duplicated name and a missing file.
  fails(Variant("payload.zip",Zip("RustRelay.exe","evil.dll")),"Неизвестный файл");
  fails(Variant("payload.zip",Zip("RustRelay.exe","RustRelay.exe")),"Неизвестный файл");
  fails(Variant("payload.zip",Zip("RustRelay.exe")),"Установщик содержит не все файлы.");
  // The install folder path becomes a plain file, so the install cannot finish.
  Directory.Delete(Shared.InstalledFolder(origin),true); File.WriteAllText(Shared.InstalledFolder(origin),"");
  fails(Setup,"Установка не завершена.");
 }

 [Fact]
 public void WindowStaysOpenWhileInstallRuns(){
  const string origin="https://busy.example";
  Register(null);
  var form=Open(origin); ((Button)form.Controls[7]).PerformClick();
  form.Close();
  // Closing during the install is refused. The wait below lets the install end before the next
  // test.
  Assert.False(form.IsDisposed);
  Until(()=>Started(origin));
 }

 [Fact]
 public void ButtonLaunchesTheAppAfterAFinishedInstall(){
  const string origin="https://launch.example";
  Register("1.2.3.4");
  var form=Open(origin); bool first=true;
  // Only the first close is cancelled, keeping the window open so the button's second role can be
  // tested.
  form.FormClosing+=(s,e)=>{ e.Cancel=first; first=false; };
  Click(form); Until(()=>Started(origin));
  Assert.Equal("Открыть Rust Relay",form.Controls[7].Text);
  Click(form); Until(()=>Started(origin));
  Assert.True(form.IsDisposed);
 }
 [Fact]
 public void UninstallStringRemovesWhatInstallAdded(){
  // The baked-in origin is used because Uninstall.exe reads its own Origin, not the window's.
  string origin=SetupProgram.Origin;
  Register("1.2.3.4");
  Click(Open(origin)); Until(()=>Started(origin));
  string[] command;
  using(var key=Registry.CurrentUser.OpenSubKey(SetupProgram.RegistryPath(origin))) command=((string)key.GetValue("UninstallString")).Split('"');
  // command[1] is the exe path and command[2] is " --uninstall", trimmed; the wait is capped at 60
  // seconds.
  Process.Start(command[1],command[2].Trim()).WaitForExit(60000);
  Assert.False(File.Exists(Link(Environment.SpecialFolder.Programs,origin)) || File.Exists(Link(Environment.SpecialFolder.DesktopDirectory,origin)));
  Assert.Null(Registry.CurrentUser.OpenSubKey(SetupProgram.RegistryPath(origin)));
  Assert.False(Directory.Exists(Shared.InstalledFolder(origin)));
 }
}
