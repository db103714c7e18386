// Stand-in for the WebView2 runtime's online bootstrapper: "/silent /install" registers a runtime
// version as pv, as the real one does once the runtime is installed.
using System.Linq;
using Microsoft.Win32;

static class Program {
 static void Main(string[] args){
  if(!args.Contains("/silent") || !args.Contains("/install")) return;
  using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
   key.SetValue("pv","120.0.2210.91");
 }
}
