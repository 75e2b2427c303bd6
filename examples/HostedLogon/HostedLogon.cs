// The hosting application's part of a logon, and no more:
// HostedLogon.exe <user> <password> [environment] [authentication] [twofactor]
using System;
using System.Windows.Forms;
using L2.Business;
using L2Logon;

namespace HostedLogon
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var logon = new LogonForm { CanShowPatcherCombo = true, PatchVersion = "1.2.3" };
            // Both args[0] and args[1] must be given, or this throws IndexOutOfRangeException. A
            // missing environment or authentication becomes null, and two-factor is on only when a
            // fifth argument is exactly "twofactor".
            logon.SetLogonDetails(args[0], args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null,
                args.Length > 4 && args[4] == "twofactor");
            // BeginInvoke queues the two messages and InitComplete onto the form's UI thread,
            // whichever thread raises LoggedOn.
            logon.LoggedOn += (sender, e) => logon.BeginInvoke((MethodInvoker)(() =>
            {
                logon.ShowInstrumentDBUpdateMessage();
                logon.ShowLoadingUserSettingsMessage();
                InitEvent.Instance.RaiseInitComplete();
            }));
            Application.Run(logon);
        }
    }
}
