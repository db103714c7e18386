// Stand-in for Windows Script Host's WScript.Shell, and for the COM activation that Mono lacks:
// Launcher patches Type.GetTypeFromProgID and Marshal.FinalReleaseComObject, then runs the setup.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace WindowsShell {
[ProgId("WScript.Shell")]
public class Shell {
 public Link CreateShortcut(string path)=>new Link(){Path=path};
}

public class Link {
 public string Path, TargetPath, WorkingDirectory, Description, IconLocation;
 /// <summary>
 /// Writes the link's fields as name=value lines to its path; makes its folder first, which
 /// Windows always has (the Desktop) but a fresh Mono HOME lacks.
 /// </summary>
 public void Save(){
  Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
  File.WriteAllLines(Path,new[]{"TargetPath="+TargetPath,"WorkingDirectory="+WorkingDirectory,"Description="+Description,"IconLocation="+IconLocation});
 }
}

public static class Launcher {
 public static void Patch(){
  var harmony=new Harmony("WindowsShell");
  harmony.Patch(typeof(Type).GetMethod("GetTypeFromProgID",new[]{typeof(string)}),new HarmonyMethod(typeof(Launcher),nameof(FromProgId)));
  harmony.Patch(typeof(Marshal).GetMethod("FinalReleaseComObject"),new HarmonyMethod(typeof(Launcher),nameof(Release)));
 }
 static bool FromProgId(string __0,ref Type __result){
  __result=typeof(Shell).Assembly.GetTypes().FirstOrDefault(t=>t.GetCustomAttribute<ProgIdAttribute>()?.Value==__0);
  return __result==null;
 }
 static bool Release(ref int __result){ __result=0; return false; }

 [STAThread]
 static void Main(string[] args){ Patch(); RustRelay.SetupProgram.Main(args); }
}
}
