using System;
using System.Linq;
using System.Windows.Forms;
using RustRelay;
using Xunit;

public class SetupTests {
 [Fact]
 public void StartOpensTheWindowForTheBakedInSite(){
  string texts=null; bool icon=false;
  EventHandler idle=null;
  idle=(s,e)=>{ var form=Application.OpenForms[0]; Application.Idle-=idle;
   texts=string.Join("\n",form.Controls.Cast<Control>().Select(c=>c.Text)); icon=form.Icon!=null; form.Close(); };
  Application.Idle+=idle;
  SetupProgram.Main(new string[0]);
  Assert.Contains("Сайт приложения: https://relay.example.com",texts);
  Assert.Contains("Установить и открыть",texts);
  Assert.True(icon);
 }
}
