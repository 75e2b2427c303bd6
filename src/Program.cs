/*
 * Starts the logon window after moving the working directory into a DotNet folder, and shows any
 * exception that escapes startup or the message loop in an error box.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using L2.GeneralFunctionLibrary.Logger;
using L2Logon.UserDiagnostics;
using L2Logon.WebSvc;

namespace L2Logon
{
  internal static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    private static void Main()
    {
      try
      {
        string currentDirectory = Directory.GetCurrentDirectory();
        if (
          !currentDirectory.EndsWith("DotNet")
          )
        {
          // For example, C:\App becomes C:\App\DotNet\. If that folder does not exist, an
          // exception is thrown and reported in the error box below.
          Directory.SetCurrentDirectory(currentDirectory + @"\DotNet\");
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        LogonForm app = new LogonForm();
        Application.Run(app);
      }
      catch (Exception e)
      {
        MessageBox.Show(e.Message, "L2 Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }

    }
  }
}
