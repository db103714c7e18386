/*
 * Installs the app per user from a setup window. One button click runs Install on the UI thread.
 * It adds the web runtime when the registry shows none, unpacks a checked set of embedded files
 * and writes the site setting. It then copies the running setup as the uninstaller, adds shortcuts
 * and an uninstall entry, and starts the app. The working flag blocks closing while Install runs,
 * and finished switches the button from installing to launching.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RustRelay {
public class InstallWindow : Form {
 readonly string origin;
 readonly Button install;
 readonly Label status;
 readonly CheckBox desktop;
 readonly ProgressBar progress;
 /// <summary>
 /// Set only after every install step succeeds; turns the next button click into a launch.
 /// </summary>
 bool finished;
 /// <summary>
 /// True only while Install runs, from its first line until its finally block.
 /// </summary>
 bool working;

 public InstallWindow(string site) {
  origin=site;
  Text="Установка Rust Relay"; Size=new Size(650,550);
  FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false;
  StartPosition=FormStartPosition.CenterScreen; BackColor=Color.FromArgb(15,23,18);
  ForeColor=Color.FromArgb(228,235,218); Font=new Font("Segoe UI",10);
  using(var icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) Icon=new Icon(icon);

  var title=new Label(){Text="RUST RELAY", Font=new Font("Segoe UI",27,FontStyle.Bold), ForeColor=Color.FromArgb(234,112,73), Location=new Point(34,30), AutoSize=true};
  var sub=new Label(){Text="Твоя база. Твоя команда. Одно приложение.", Location=new Point(38,98), AutoSize=true};
  var steps=new Label(){Text="01   Установить приложение\n\n02   Войти через Steam\n\n03   Нажать сопряжение в Rust", Location=new Point(38,144), Size=new Size(560,143), Font=new Font("Segoe UI",13)};
  var siteLabel=new Label(){Text="Сайт приложения: "+origin, Location=new Point(38,294), Size=new Size(560,40), ForeColor=Color.FromArgb(167,186,146)};
  desktop=new CheckBox(){Text="Создать ярлык на рабочем столе", Checked=true, Location=new Point(38,337), Size=new Size(450,27)};
  status=new Label(){Text="Установка для текущего пользователя. При необходимости будет\nдобавлен компонент Microsoft WebView2 с серверов Microsoft.", Location=new Point(38,378), Size=new Size(558,48), Font=new Font("Segoe UI",9), ForeColor=Color.FromArgb(162,178,148)};
  progress=new ProgressBar(){Location=new Point(38,435), Size=new Size(346,6), Visible=false};
  install=new Button(){Text="Установить и открыть", Location=new Point(398,438), Size=new Size(210,48), FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(220,96,57), ForeColor=Color.White};
  // The button is disabled during Install, so a second install can't start while one is awaiting.
  install.Click+=async (s,e)=>{ if(finished) Launch(); else await Install(); };
  Controls.AddRange(new Control[]{title,sub,steps,siteLabel,desktop,status,progress,install});
  // Keeps the form open until the awaited install steps finish and update its controls.
  FormClosing+=(s,e)=>{ if(working) e.Cancel=true; };
 }

 static bool RuntimeInstalled(){
  foreach(var root in new RegistryKey[]{Registry.CurrentUser,Registry.LocalMachine}){
   foreach(var path in new[]{@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                             @"Software\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"}){
    using(var key=root.OpenSubKey(path)){
     var version=key==null?null:key.GetValue("pv") as string;
     Version current;
     if(Version.TryParse(version,out current) && current.Major>0) return true;
    }
   }
  }
  return false;
 }

 async Task Install(){
  working=true; install.Enabled=false; desktop.Enabled=false; progress.Visible=true; progress.Style=ProgressBarStyle.Marquee;
  try{
   // Failures thrown as InvalidDataException show their own message; any other exception shows the
   // generic retry text.
   if(!Environment.Is64BitOperatingSystem) throw new InvalidDataException("Эта сборка предназначена для Windows 10/11 x64.");
   string folder=Shared.InstalledFolder(origin); Directory.CreateDirectory(folder);
   if(!RuntimeInstalled()){
    status.Text="Устанавливаем Microsoft WebView2. Нужен доступ к интернету…";
    // A fresh GUID makes the temp name unique, so a leftover file from an earlier run can't
    // collide.
    string bootstrap=Path.Combine(Path.GetTempPath(),"RustRelay-WebView2-"+Guid.NewGuid().ToString("N")+".exe");
    using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream("webview-bootstrap.exe"))
    using(var target=File.Create(bootstrap)) source.CopyTo(target);
    try{
     var startInfo=new ProcessStartInfo(bootstrap,"/silent /install"){UseShellExecute=false,CreateNoWindow=true};
     // Waits on a worker thread so the window stays responsive; success is judged by re-reading
     // the registry, not by the process exit code.
     using(var process=Process.Start(startInfo)) await Task.Run(()=>process.WaitForExit());
     if(!RuntimeInstalled()) throw new InvalidDataException("Microsoft WebView2 не установлен. Проверь доступ к серверам Microsoft и повтори установку.");
    }finally{try{File.Delete(bootstrap);}catch{}}
   }
   status.Text="Добавляем приложение и ярлык…";
   using(var zipStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
   using(var zip=new ZipArchive(zipStream,ZipArchiveMode.Read)){
    // Remove is both the lookup and the duplicate guard: ordinal matching rejects case variants,
    // and a repeated name fails on its second entry. Names with folder parts are rejected because
    // only bare names are listed.
    var allowed=new HashSet<string>(new[]{"RustRelay.exe","RustRelay.exe.config","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","LICENSE-WebView2.txt"},StringComparer.Ordinal);
    foreach(var entry in zip.Entries){
     if(!allowed.Remove(entry.FullName)) throw new InvalidDataException("Неизвестный файл в установщике.");
     string target=Path.Combine(folder,entry.FullName);
     // File.Create overwrites; a running copy of the app makes this throw, which shows the generic
     // message asking to close it.
     using(var source=entry.Open()) using(var file=File.Create(target)) source.CopyTo(file);
    }
    // Leftover names mean missing entries, e.g. a zip with five of the six files leaves Count at
    // one.
    if(allowed.Count!=0) throw new InvalidDataException("Установщик содержит не все файлы.");
   }
   File.WriteAllText(Path.Combine(folder,"site.json"),Shared.Json.Serialize(new{origin=origin}),Encoding.UTF8);
   File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(folder,"Uninstall.exe"),true);
   Shortcut(Environment.SpecialFolder.Programs,folder);
   if(desktop.Checked) Shortcut(Environment.SpecialFolder.DesktopDirectory,folder);
   using(var key=Registry.CurrentUser.CreateSubKey(SetupProgram.RegistryPath(origin))){
    key.SetValue("DisplayName","Rust Relay — "+new Uri(origin).Host);
    key.SetValue("DisplayVersion","0.6.52"); key.SetValue("Publisher","Rust Relay"); key.SetValue("InstallLocation",folder);
    key.SetValue("DisplayIcon",Path.Combine(folder,"RustRelay.exe"));
    key.SetValue("UninstallString","\""+Path.Combine(folder,"Uninstall.exe")+"\" --uninstall"); key.SetValue("NoModify",1); key.SetValue("NoRepair",1);
   }
   finished=true; status.Text="Готово. Приложение установлено.\nВойди через Steam и сопряги игровой сервер."; install.Text="Открыть Rust Relay"; progress.Style=ProgressBarStyle.Blocks; progress.Value=progress.Maximum;
  }catch(Exception error){ status.Text=error is InvalidDataException ? error.Message : "Установка не завершена. Закрой открытый Rust Relay и повтори попытку."; desktop.Enabled=true; }
  finally{ working=false; install.Enabled=true; }
  // Runs after finally has cleared working, so Launch also closes the window.
  if(finished) Launch();
 }

 void Shortcut(Environment.SpecialFolder where,string folder){
  // Uses the WScript.Shell COM object through dynamic; both COM objects are released after Save.
  dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
  dynamic link=shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(where),SetupProgram.ShortcutName(origin)));
  link.TargetPath=Path.Combine(folder,"RustRelay.exe"); link.WorkingDirectory=folder;
  link.Description="Rust Relay — "+origin; link.IconLocation=Path.Combine(folder,"RustRelay.exe")+",0";
  link.Save(); Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
 }

 void Launch(){
  Process.Start(new ProcessStartInfo(Path.Combine(Shared.InstalledFolder(origin),"RustRelay.exe")){UseShellExecute=true});
  // Closes only when no install is running.
  if(!working) Close();
 }
}
}
