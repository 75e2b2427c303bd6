/*
 * Runs the full logon flow of the form against the stub ServerFixture: REST logon with fallback to
 * SOAP, the reply checks that fill UserManager and LogonInfo, connection-file handling with
 * failover across URLs, and what happens after logon when the session is taken over, terminated,
 * dropped or logged out. Tests start a logon with Host.LogOn and poll with Ui.WaitFor, since it
 * finishes asynchronously, while SOAP AutoLogin calls are asserted straight after they return.
 * UserManager and LogonInfo.Instance are static, so their values persist between tests in the same
 * process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using L2.Business;
using L2.Business.Rest.Session;
using Xunit;

namespace L2Logon.Tests
{
    [Collection("L2")]
    public class LogonTests
    {
        private const string TwoUrls =
            "<L2Connection><Connection URL=\"127.0.0.1\" Port=\"7001\" /><Connection URL=\"localhost\" Port=\"{0}\" /><Reconnect Timeout=\"2\" /></L2Connection>";

        private readonly ServerFixture _server;

        public LogonTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>An administrator's host using the Test authentication address through the stub server as proxy.</summary>
        private static Host SoapHost()
        {
            // http_proxy is process-wide, so it stays pointed at the stub on port 8400 for later
            // tests; the unreachable-service test overwrites it with port 7001 after the host is
            // built.
            System.Environment.SetEnvironmentVariable("http_proxy", "http://localhost:8400");
            var host = new Host("Y");
            // Choosing Test for both selectors sends the REST logon to /Test/session and makes the
            // failover tests' Connection_Test.xml the file that is read.
            host.Access.URLSelection.Text = "Test";
            host.Access.L2InstanceSelection.Text = "Test";
            return host;
        }

        [Fact]
        public void RestLogonConnectsSendsFixLogonAndRequestsSubAccounts()
        {
            using (var host = new Host())
            {
                host.LogOn("trader", "secret");

                Assert.True(Ui.WaitFor(() => host.LoggedOn));
                Assert.Equal("Loading...", host.Status);
                Assert.True(host.Field<Control>("Logout").Visible);
                Assert.False(host.Access.LoginButton.Visible);
                // The recorded logon carries an empty 5001 field, since no patch version was set,
                // and is followed by the sub-account request.
                Assert.True(_server.Saw("SEND Management 35=A|49=TRADER1|56=TRADER1|5001=|58="));
                Assert.True(_server.Saw("SEND Management 35=UUSAR|49=TRADER1|56=TRADER1|"));
                // These order and quote ID seeds come from this user's logon reply; in the preview
                // test, seeds set beforehand survive instead.
                Assert.Equal(1000, UserManager.OrderID);
                Assert.Equal(2000, UserManager.QuoteID);
                Assert.Equal("LSE,XETRA", UserManager.OpenOverrideExchanges);
                Assert.Equal("SOH1,HFT1", UserManager.HFTClients);
                Assert.Contains("5004=LSE=1;XETRA=2", LogonInfo.Instance.SecomInfo);
                // The \x01 sits in its own literal because a C# \x escape takes up to four hex
                // digits and would otherwise swallow the 58 that follows.
                Assert.StartsWith("35=U+\x01" + "58=<?xml", LogonInfo.Instance.WebServiceInfo);
                Assert.Contains("<kek>KEK-TRADER</kek><L2UserName>TRADER1</L2UserName>", LogonInfo.Instance.WebServiceInfo);
                Assert.Empty(host.Dialogs);
            }
        }

        [Fact]
        public void PreviewReleaseCarriesTheRequestAndCompletesAtOnceWhileBadSeedsAreIgnored()
        {
            // Seeding 7 and 8 before logon lets the test see whether the preview reply's seeds
            // were applied; finding 7 and 8 afterwards shows they were not.
            UserManager.SetOrderID(7);
            UserManager.SetQuoteID(8);
            using (var host = new Host())
            {
                host.LogOn("preview", "secret");

                Assert.True(Ui.WaitFor(() => host.LoggedOn));
                Assert.Contains("5003=beta*PREVIEW1,PREVIEW1,N,LSE=1,\x01", LogonInfo.Instance.SecomInfo);
                // A preview release sends no sub-account request, and logon completes without one.
                Assert.False(_server.Saw("SEND Management 35=UUSAR|49=PREVIEW1"));
                Assert.Equal(7, UserManager.OrderID);
                Assert.Equal(8, UserManager.QuoteID);
                Assert.False(MainSessionView.Instance.IsMifid2Compliant);
            }
        }

        [Fact]
        public void ReplyWithoutExchangeMappingsIsRefused()
        {
            using (var host = new Host())
            {
                host.LogOn("nomappings", "secret");

                Assert.True(Ui.WaitFor(() => host.Dialogs.Count > 0));
                Assert.Equal("Info: Logon String Missing Required Data", host.Dialogs[0]);
                // Pumping briefly after the dialog gives any late logon completion time to happen
                // before LoggedOn is checked.
                Ui.Pump(300);
                Assert.False(host.LoggedOn);
            }
        }

        [Fact]
        public void WrongRestPasswordShowsPopupAndSoapLogsOn()
        {
            using (var host = SoapHost())
            {
                host.LogOn("soapuser", "secret");

                Assert.True(Ui.WaitFor(() => host.LoggedOn));
                // The REST attempt against the Test address comes first; its invalid-details error
                // is shown in PopupPanel and the form then logs on through SOAP, whose reply
                // supplies the key and account XML.
                Assert.True(_server.Saw("POST /Test/session"));
                Assert.Equal("error.security.invalid-details", host.Form.Controls["PopupPanel"].Text);
                Assert.True(_server.Saw("SEND Management 35=A|49=SOAP1|"));
                Assert.Contains("<Kek>KEK-SOAP</Kek>", LogonInfo.Instance.WebServiceInfo);
                Assert.Contains("<L2User><AccountDescription>Soap account</AccountDescription>", LogonInfo.Instance.WebServiceInfo);
            }
        }

        [Fact]
        public void SoapFaultsAndMissingKeysShowTheirMessagesAndReturnToDetailsEntry()
        {
            using (var host = SoapHost())
            {
                // Each SOAP AutoLogin has recorded its dialog by the time it returns, so the list
                // follows call order; the third wrong password for soapuser brings the
                // maximum-attempts fault instead of an invalid-password one.
                host.Form.AutoLogin("stranger", "secret");
                host.Form.AutoLogin("suspended", "secret");
                host.Form.AutoLogin("soapuser", "wrong1");
                host.Form.AutoLogin("soapuser", "wrong2");
                host.Form.AutoLogin("soapuser", "wrong3");
                host.Form.AutoLogin("nokek", "secret");
                host.Form.AutoLogin("nouser", "secret");

                Assert.Equal(new[]
                {
                    "Logon Error: Invalid User Name",
                    "Logon Error: Account Suspended",
                    "Logon Error: Invalid Password",
                    "Logon Error: Invalid Password",
                    "Logon Error: Maximum Attempts Exceeded",
                    "Logon Error: You are not setup with a valid L2 account, please contact the helpdesk (Ref: NOKEK)",
                    "Logon Error: You are not setup with a valid L2 account, please contact the helpdesk (Ref: NOUSER)"
                }, host.Dialogs);
                // After every failure the form is back at details entry with the user name
                // editable.
                Assert.Equal("Please enter your login details", host.Status);
                Assert.True(host.Access.UsrName.Enabled);
            }
        }

        [Fact]
        public void UnreachableSoapServiceShowsTheWebError()
        {
            using (var host = SoapHost())
            {
                // Pointing the proxy at port 7001 after the host exists makes the SOAP request
                // fail; only the prefix is checked because the rest is the runtime's web error
                // text.
                System.Environment.SetEnvironmentVariable("http_proxy", "http://localhost:7001");
                host.Form.AutoLogin("soapuser", "secret");

                Assert.Single(host.Dialogs);
                Assert.StartsWith("Logon Error: ", host.Dialogs[0]);
                Assert.Equal("Please enter your login details", host.Status);
            }
        }

        [Fact]
        public void FailedConnectionMovesToTheNextUrlAndExitsWhenNoneIsLeft()
        {
            // Ui.Replace puts the given text in Connection_Test.xml for the using block; the two
            // blocks differ only in the localhost port.
            using (Ui.Replace("Connection_Test.xml", string.Format(TwoUrls, 7000)))
            using (var host = SoapHost())
            {
                host.LogOn("trader", "secret");
                Assert.True(Ui.WaitFor(() => host.LoggedOn));
            }
            using (Ui.Replace("Connection_Test.xml", string.Format(TwoUrls, 7002)))
            using (var host = SoapHost())
            {
                host.LogOn("trader", "secret");
                Assert.True(Ui.WaitFor(() => host.Dialogs.Count > 0));
                // After both entries fail, the error names them in file order and the window goes
                // away.
                Assert.Equal("L2 Disconnected: Unable to connect to L2. Connections tried: 127.0.0.1,localhost", host.Dialogs[0]);
                Assert.True(Ui.WaitFor(() => !host.Form.Visible));
            }
        }

        [Fact]
        public void MissingConnectionFileShowsItsErrorAndReturnsToDetailsEntry()
        {
            // With null no connection file exists, which ends in a logon error rather than the
            // disconnect path, and user name entry opens again.
            using (Ui.Replace("Connection_Test.xml", null))
            using (var host = SoapHost())
            {
                host.LogOn("trader", "secret");

                Assert.True(Ui.WaitFor(() => host.Dialogs.Count > 0));
                Assert.Equal("Logon Error: Connection file Connection_Test.xml not found", host.Dialogs.Single());
                Assert.True(host.Access.UsrName.Enabled);
            }
        }

        [Fact]
        public void SecondLogonAndTerminationCloseTheWindowWithTheirDialogs()
        {
            using (var host = new Host())
            {
                host.LogOn("trader", "secret");
                Assert.True(Ui.WaitFor(() => host.LoggedOn));
                // A second client logs on as TRADER1 with the same key on port 7000; the wait
                // stays inside the using so that connection is still open when the first session
                // gets its dialog.
                using (var other = new TcpClient("localhost", 7000))
                {
                    var stream = other.GetStream();
                    var logon = Encoding.UTF8.GetBytes("LOGON TRADER1 KEK-TRADER\n");
                    stream.Write(logon, 0, logon.Length);
                    Assert.True(Ui.WaitFor(() => host.Dialogs.Count > 0));
                }
                Assert.StartsWith("L2 Logged On Elsewhere: You have been logged on to another service", host.Dialogs[0]);
                Assert.True(Ui.WaitFor(() => !host.Form.Visible));
            }
            using (var host = new Host())
            {
                host.LogOn("trader", "secret");
                Assert.True(Ui.WaitFor(() => host.LoggedOn));
                // The stub's error endpoint sends code 30070 for TRADER1, which the form shows as
                // a termination before closing.
                _server.Post("/secom/error?user=TRADER1&code=30070");
                Assert.True(Ui.WaitFor(() => host.Dialogs.Count > 0));
                Assert.StartsWith("L2 Disconnected: Your connection to L2 has been terminated", host.Dialogs[0]);
                Assert.True(Ui.WaitFor(() => !host.Form.Visible));
            }
        }

        [Fact]
        public void DroppedLinkIsReconnected()
        {
            using (var host = new Host())
            {
                host.LogOn("trader", "secret");
                Assert.True(Ui.WaitFor(() => host.LoggedOn));
                // Logons for TRADER1 are counted first because the shared server keeps earlier
                // ones; exactly one more after the drop is the reconnect, and it raises no dialog.
                var logons = _server.Count("LOGON TRADER1");

                _server.Post("/secom/drop?user=TRADER1");

                Assert.True(Ui.WaitFor(() => _server.Count("LOGON TRADER1") == logons + 1));
                Assert.Empty(host.Dialogs);
            }
        }

        [Fact]
        public void EnterOnLogoutAfterLoggedOnSendsFixLogoutAndCloses()
        {
            using (var host = new Host())
            {
                host.LogOn("trader", "secret");
                Assert.True(Ui.WaitFor(() => host.LoggedOn));
                var logouts = _server.Count("SEND Management 35=5|49=TRADER1|56=TRADER1|");
                // Raises init-complete before Enter, as the embedding caller does in the hosted
                // auto-logon test.
                InitEvent.Instance.RaiseInitComplete();

                // Enter goes through the shared key handler with UsrName as sender; the form hides
                // at once, while the logout message reaches the server later, hence the wait.
                host.Call("ControlsKeyDown", host.Access.UsrName, new KeyEventArgs(Keys.Enter));

                Assert.False(host.Form.Visible);
                Assert.True(Ui.WaitFor(() => _server.Count("SEND Management 35=5|49=TRADER1|56=TRADER1|") == logouts + 1));
            }
        }

        [Fact]
        public void TrayRestoreIsOfferedOnlyWhenTheWindowIsNotNormal()
        {
            using (var host = new Host())
            {
                var restore = host.Field<ToolStripMenuItem>("Restore1");
                // While the window is in its normal state, opening the tray menu leaves Restore
                // disabled; RestoreClick on a hidden form shows it again.
                host.Call("ContextMenuStrip1Opening", null, new System.ComponentModel.CancelEventArgs());
                Assert.False(restore.Enabled);

                host.Form.Hide();
                host.Call("RestoreClick", null, EventArgs.Empty);
                Assert.True(host.Form.Visible);
            }
        }
    }
}
