/*
 * Exercises the logon window's administrator features against the shared stub server. Each test
 * builds a Host, which writes the registry Administrator value, shows a LogonForm and records any
 * modal dialogs, then drives the form through its controls or its private handlers. Some tests
 * read the request lines the server records, before and after an action, to check whether a logon
 * reached the REST endpoint.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace L2Logon.Tests
{
    /// <summary>
    /// The "L2" collection injects the single ServerFixture, and the assembly disables parallel
    /// runs, so tests never share the registry value, the working folder or the ports at the same
    /// time.
    /// </summary>
    [Collection("L2")]
    public class AdminTests
    {
        private readonly ServerFixture _server;

        public AdminTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void AdministratorGetsBothListsTheDemoBoxAndThePatcherListAtOnce()
        {
            // beforeShow runs before Form.Show, so the patcher flag is already set when the form
            // first appears.
            using (var host = new Host("Y", form => form.CanShowPatcherCombo = true))
            {
                Assert.True(host.Field<Panel>("AdminPanel").Visible);
                Assert.Equal(4, host.Access.URLSelection.Items.Count);
                Assert.Equal(5, host.Access.L2InstanceSelection.Items.Count);
                Assert.True(host.Field<CheckBox>("chkDemo").Visible);
                Assert.True(host.Field<ComboBox>("patcherCombo1").Visible);
            }
        }

        [Fact]
        public void OnlyAnExactYMakesAnAdministrator()
        {
            // Host writes each of these values to the registry, and the test expects the admin
            // panel and demo box to stay hidden for all three.
            foreach (var value in new[] { "y", "Yes", " Y" })
            {
                using (var host = new Host(value))
                {
                    Assert.False(host.Field<Panel>("AdminPanel").Visible);
                    Assert.False(host.Field<CheckBox>("chkDemo").Visible);
                }
            }
        }

        [Fact]
        public void DemoBoxAndDemoPrefixFollowEachOther()
        {
            using (var host = new Host("Y"))
            {
                var demo = host.Field<CheckBox>("chkDemo");
                var name = host.Access.UsrName;
                name.Text = "abc";

                demo.Checked = true;
                Assert.Equal("demo-abc", name.Text);
                Assert.Equal("Demo", host.Access.L2InstanceSelection.Text);
                Assert.Equal("Demo", host.Access.URLSelection.Text);

                demo.Checked = false;
                Assert.Equal("abc", name.Text);
                Assert.Equal("Default", host.Access.L2InstanceSelection.Text);
                Assert.Equal("Production", host.Access.URLSelection.Text);

                // Typing the prefix is expected to tick the box, while the upper-case "DEMO-"
                // unticks it, so the prefix match is case-sensitive.
                name.Text = "demo-x";
                Assert.True(demo.Checked);
                name.Text = "DEMO-x";
                Assert.False(demo.Checked);
            }
        }

        [Fact]
        public void PreProductionIsRefusedWhileItsFileIsAbsent()
        {
            using (var host = new Host("Y"))
            {
                // The server's request list lasts the whole run, so this takes a count first and
                // the later checks compare against it.
                var restLogons = _server.Count("POST /Production/session");
                host.Access.L2InstanceSelection.Text = "Pre-Production";
                host.LogOn("trader", "secret");
                // Single() also asserts that exactly one dialog was recorded.
                Assert.Equal("L2 Logon: Unable to find IEControl_PreProd.xml file. This file is necessary to logon to Pre-Production", host.Dialogs.Single());
                Assert.Equal(restLogons, _server.Count("POST /Production/session"));

                // The file exists only inside this block; disposing the result deletes it again,
                // because it was absent before.
                using (Ui.Replace("IEControl_PreProd.xml", "<IEControl />"))
                {
                    host.Access.LoginButton.PerformClick();
                    Assert.True(Ui.WaitFor(() => host.LoggedOn));
                }
                // The retry adds exactly one REST login, and the dialog list still holds only the
                // first message.
                Assert.Equal(restLogons + 1, _server.Count("POST /Production/session"));
                Assert.Single(host.Dialogs);
            }
        }

        [Fact]
        public void AdministratorLogonChecksRolesLogsTheOutcomeAndGoesOn()
        {
            using (var host = new Host("Y"))
            {
                host.LogOn("trader", "secret");
                // This is read straight after the click, before any pumping, so it sees the status
                // while the roles are being checked.
                Assert.Equal("Checking user roles.", host.Status);

                Assert.True(Ui.WaitFor(() => host.LoggedOn));
                // The log is read from a folder named after the user, relative to the working
                // folder.
                var log = File.ReadAllText(Path.Combine("Logs", "trader", "L2Logon.log"));
                Assert.Contains("Failed to bind to a GC", log);
                Assert.Contains("Search complete for user trader roles", log);
            }
        }

        [Fact]
        public void UserAuthenticationToolListsWhatTheCatalogReports()
        {
            using (var host = new Host("Y"))
            {
                host.Access.UsrName.Text = "someone";
                // The handler is private, so it is invoked through reflection with a null sender.
                host.Call("PictureSecurityClick", null, EventArgs.Empty);

                // The tool is found by its caption and closed before the asserts, so a failed
                // assert does not leave it open.
                var tool = Application.OpenForms.Cast().Single(f => f.Text == "User Authentication Tool");
                var lines = Ui.Field<ListBox>(tool, "listResults").Items.Cast<string>().ToList();
                tool.Close();
                Assert.StartsWith("Failed to bind to a GC", lines[0]);
                Assert.Equal("Not bound to a catalog, ensure Bind() is called", lines[1]);
            }
        }

        [Fact]
        public void DiagnosticsIconStartsTheTroubleshooter()
        {
            using (var host = new Host())
            {
                host.Call("PictureDiagnosticsClick", null, EventArgs.Empty);

                Process troubleshooter = null;
                // Under Mono every program's process is named after the runtime; its command line names the program.
                Assert.True(Ui.WaitFor(() => (troubleshooter = Process.GetProcesses().FirstOrDefault(p =>
                    File.Exists("/proc/" + p.Id + "/cmdline") && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("Troubleshooter.exe"))) != null));
                // If the wait fails, Assert.True throws first, so Kill only runs on a found
                // process.
                troubleshooter.Kill();
            }
        }
    }
}
