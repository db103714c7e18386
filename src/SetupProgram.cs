/*
 * Entry point of the setup, with everything keyed by the host of the origin baked into the
 * assembly. Run with "--uninstall", it deletes the Programs and Desktop shortcuts, the per-user
 * uninstall registry key and the install folder, then exits. Otherwise it opens InstallWindow for
 * that origin.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RustRelay {
public static class SetupProgram {
 /// <summary>
 /// The site baked in at build from the Origin property; Uninstall.exe, a byte copy, reads the same.
 /// </summary>
 public static string Origin=>typeof(SetupProgram).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a=>a.Key=="Origin").Value;
 public static string RegistryPath(string origin)=>@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RustRelay-"+new Uri(origin).Host;
 public static string ShortcutName(string origin)=>"Rust Relay "+new Uri(origin).Host+".lnk";

 [STAThread]
 public static void Main(string[] args){
  string origin=Origin;
  if(args.Contains("--uninstall")){
   foreach(var where in new[]{Environment.SpecialFolder.Programs,Environment.SpecialFolder.DesktopDirectory})
    File.Delete(Path.Combine(Environment.GetFolderPath(where),ShortcutName(origin)));
   // Passing false means a missing key raises no error, so a second uninstall run does not throw
   // here.
   Registry.CurrentUser.DeleteSubKeyTree(RegistryPath(origin),false);
   string folder=Shared.InstalledFolder(origin);
   if(Directory.Exists(folder)) Directory.Delete(folder,true);
   return;
  }
  Application.EnableVisualStyles();
  Application.Run(new InstallWindow(origin));
 }
}
}
