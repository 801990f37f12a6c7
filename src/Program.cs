/*
 * Starts either a command-line helper run or the MakerForm window. Failures are appended to a
 * support log, and a short notice is shown only in window mode.
 */
using System;
using System.Windows.Forms;
namespace RenraTo {
 internal static class Program {
  [STAThread] static void Main(string[] args) {
   try {
    // Exactly two arguments starting with "--helper" skip the UI, and Engine.Helper's return value
    // becomes the process exit code.
    if(args.Length==2&&args[0]=="--helper") { Environment.ExitCode=Engine.Helper(args[1]); return; }
    if(args.Length!=0) return;
    // This must run before any form is created, so UI-thread exceptions reach the handler below
    // instead of ending the process.
    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    Application.ThreadException+=delegate(object sender,System.Threading.ThreadExceptionEventArgs e){SupportLog.Record(e.Exception); MessageBox.Show("RenraTo could not continue. Close it and try again. Details are saved for Soltato support.","RenraTo",MessageBoxButtons.OK,MessageBoxIcon.Information);};
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MakerForm());
   } catch(Exception ex){ SupportLog.Record(ex); if(args.Length==0) MessageBox.Show("RenraTo could not start. Close it and try again. Details are saved for Soltato support.","RenraTo",MessageBoxButtons.OK,MessageBoxIcon.Information); Environment.ExitCode=1;}
  }
 }
 internal static class SupportLog {
  /// <summary>
  /// Writes the timestamp, type, HRESULT as eight hex digits and stack trace, but not the message.
  /// The empty catch stops logging failures from escaping the handlers.
  /// </summary>
  internal static void Record(Exception ex){try{string folder=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Soltato\\usb-maker");System.IO.Directory.CreateDirectory(folder);System.IO.File.AppendAllText(System.IO.Path.Combine(folder,"make-usb.log"),DateTime.Now.ToString("s")+" "+ex.GetType().FullName+" HRESULT="+ex.HResult.ToString("X8")+Environment.NewLine+ex.StackTrace+Environment.NewLine);}catch{}}
 }
}
