/*
 * Drives the logon form inside the Host test wrapper to check behaviour set up by an embedding
 * caller: the hidden patcher list behind a held Ctrl+D, an automatic logon that runs on to the
 * post-logon status messages, and two-factor details that stop a logon. Each test builds its own
 * Host in a using block, and the lambda passed to it sets form properties or subscribes to
 * LoggedOn. Results are read from form fields, the status text and the shared ServerFixture, whose
 * recorded traffic is counted before and after where earlier tests may already have added to it.
 */
using System.Windows.Forms;
using L2.Business;
using Xunit;

namespace L2Logon.Tests
{
    /// <summary>
    /// Joining the L2 collection makes xUnit run these tests one after another with the other L2
    /// classes and hand them the same ServerFixture instance.
    /// </summary>
    [Collection("L2")]
    public class HostedTests
    {
        private readonly ServerFixture _server;

        public HostedTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Presses Control+D, keeps the message loop running for the given time so the form's
        /// timers can fire, then releases D with no modifier; 3300 ms is used where the list should
        /// appear and 1500 ms where it should not.
        /// </summary>
        private static void HoldCtrlD(Host host, int milliseconds)
        {
            host.Call("OnKeyDown", new KeyEventArgs(Keys.Control | Keys.D));
            Ui.Pump(milliseconds);
            host.Call("OnKeyUp", new KeyEventArgs(Keys.D));
        }

        [Fact]
        public void CtrlDHeldThreeSecondsShowsThePatcherListWhenAllowed()
        {
            using (var host = new Host(null, form => form.CanShowPatcherCombo = true))
            {
                HoldCtrlD(host, 3300);

                Assert.True(host.Field<ComboBox>("patcherCombo1").Visible);
                host.Form.SelectedPatcher = "Local Patcher";
                Assert.Equal("Local Patcher", host.Form.SelectedPatcher);
            }
        }

        [Fact]
        public void CtrlDReleasedEarlyOrNotAllowedShowsNoPatcherList()
        {
            using (var host = new Host(null, form => form.CanShowPatcherCombo = true))
            {
                // Released after 1.5 s and then pumped 2 s more, so the list must stay hidden even
                // once over three seconds have passed since the press.
                HoldCtrlD(host, 1500);
                Ui.Pump(2000);
                Assert.False(host.Field<ComboBox>("patcherCombo1").Visible);
            }
            // Without the lambda CanShowPatcherCombo keeps its default, and even a full 3.3 s hold
            // shows nothing.
            using (var host = new Host())
            {
                HoldCtrlD(host, 3300);
                Assert.False(host.Field<ComboBox>("patcherCombo1").Visible);
            }
        }

        [Fact]
        public void HostedAutoLogonEndsLoggedInWithLogoutEnabled()
        {
            using (var host = new Host(null, form =>
            {
                form.PatchVersion = "9.9";
                form.SetLogonDetails("insider", "secret", null, null, false);
                // BeginInvoke posts the follow-up calls to the form's message loop, so they run
                // after the LoggedOn handlers return; the status then ends on the last message
                // shown, Loading user settings.
                form.LoggedOn += (s, e) => form.BeginInvoke((MethodInvoker)(() =>
                {
                    form.ShowInstrumentDBUpdateMessage();
                    form.ShowLoadingUserSettingsMessage();
                    InitEvent.Instance.RaiseInitComplete();
                }));
            }))
            {
                Assert.True(Ui.WaitFor(() => host.Field<Control>("Logout").Enabled));
                Assert.Equal("Loading user settings.", host.Status);
                Assert.False(host.Access.UsrName.Enabled);
                Assert.True(host.Form.ForcePatch);
                // The patch version 9.9 set in the lambda shows up in the recorded logon message.
                Assert.True(_server.Saw("SEND Management 35=A|49=INSIDER1|56=INSIDER1|5001=9.9|"));
                Assert.Equal("insider", host.Form.UserName);
                Assert.Equal("secret", host.Form.UserPassword);
                Assert.Equal("Production", host.Form.LoginEnvironment);
            }
        }

        [Fact]
        public void TwoFactorDetailsBlankThePasswordAndFocusItInsteadOfLoggingOn()
        {
            // The REST logon count is taken first because the shared server keeps earlier tests'
            // requests; an unchanged count afterwards shows no logon was attempted.
            var restLogons = _server.Count("POST /Production/session");
            using (var host = new Host(null, form => form.SetLogonDetails("trader", "secret", null, null, true)))
            {
                Assert.Equal("", host.Access.Password.Text);
                Assert.Same(host.Access.Password, host.Form.ActiveControl);
                Assert.Equal(restLogons, _server.Count("POST /Production/session"));
            }
        }
    }
}
