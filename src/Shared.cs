using System;
using System.IO;
using System.Web.Script.Serialization;

namespace RustRelay {
public static class Shared {
 public static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
 /// <summary>
 /// The per-user folder the app is installed in, one per site host.
 /// </summary>
 public static string InstalledFolder(string origin)=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RustRelay",new Uri(origin).Host);
}
}
