// Stand-in for the installed Rust Relay app: shows the origin from the site.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program {
 [STAThread]
 static void Main(){
  string json=File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"site.json"));
  var site=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(json);
  var form=new Form(){Text="Rust Relay"};
  form.Controls.Add(new Label(){Text=site["origin"],Dock=DockStyle.Fill});
  Application.Run(form);
 }
}
