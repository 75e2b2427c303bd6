/*
 * Covers start-up and the details-entry rules of the logon form plus several small helpers:
 * Program.Main run in a scratch folder, enabling of password and login as text is typed, the
 * choice of first connection, token hand-off, and LDAP group matching. RunMain watches the message
 * loop through Application.Idle, records what the first visible window shows and closes it so Main
 * returns. The group-mapper checks run in separate application domains so each reads its own
 * configuration file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using L2.Business.Rest.Utils;
using L2.GeneralFunctionLibrary;
using L2Logon.UserDiagnostics;
using LORROTEC.L2.FrontEnd.DealingRest.TokenManagement;
using RestSharp;
using Xunit;

namespace L2Logon.Tests
{
    [Collection("L2")]
    public class StartAndEntryTests
    {
        private readonly ServerFixture _server;

        public StartAndEntryTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>Runs Program.Main in the folder; returns the first window's title, status, user label and working folder.</summary>
        private static string[] RunMain(string folder)
        {
            var start = Directory.GetCurrentDirectory();
            var seen = new string[4];
            // Declared as null first so the lambda can remove itself; it fires on each idle until
            // a visible form exists, then unsubscribes so only the first window is recorded.
            EventHandler idle = null;
            idle = (s, e) =>
            {
                var form = Application.OpenForms.Cast().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                Application.Idle -= idle;
                // A window other than the logon form is an error box, so its message from the
                // msgbox_text field is appended to the title.
                seen[0] = form is LogonForm ? form.Text : form.Text + ": " + Ui.Field<string>(form, "msgbox_text");
                if (form is LogonForm)
                {
                    seen[1] = Ui.Field<Label>(form, "labelStatus").Text;
                    seen[2] = Ui.Field<Label>(form, "label1").Text;
                    // The working folder is read while the logon form is open, because Main
                    // changes it and the finally block restores the starting folder afterwards.
                    seen[3] = Directory.GetCurrentDirectory().TrimEnd('/', '\\');
                }
                // Closing the window lets the message loop in Main end, so the Invoke call
                // returns.
                form.Close();
            };
            try
            {
                Directory.SetCurrentDirectory(folder);
                Application.Idle += idle;
                // Main is non-public and static, so it is found by reflection and invoked with no
                // arguments.
                typeof(LogonForm).Assembly.GetType("L2Logon.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally
            {
                Directory.SetCurrentDirectory(start);
            }
            return seen;
        }

        [Fact]
        public void StartSwitchesIntoDotNetAndShowsTheTranslatedLogonWindowOrTheFailure()
        {
            // A fresh temporary root with a DotNet subfolder holding Translations.xml is where
            // start should succeed; the Other folder has no DotNet subfolder and should fail with
            // an error naming that path.
            var root = Path.Combine(Path.GetTempPath(), "l2start" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "DotNet"));
            File.Copy("Translations.xml", Path.Combine(root, "DotNet", "Translations.xml"));
            try
            {
                Assert.Equal(new[] { "L2 Logon", "Please enter your login details", "User Name", Path.Combine(root, "DotNet") }, RunMain(root));
                var failure = RunMain(Directory.CreateDirectory(Path.Combine(root, "Other")).FullName)[0];
                Assert.StartsWith("L2 Error: ", failure);
                Assert.Contains("Other/DotNet", failure);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void EnteringCredentialsEnablesPasswordThenLoginAndEnterPressesLogin()
        {
            using (var host = new Host())
            {
                var access = host.Access;
                // Password stays disabled until a user name is typed, and login needs both;
                // emptying the user name clears and disables the password again.
                Assert.False(access.Password.Enabled);
                access.UsrName.Text = "nobody";
                Assert.True(access.Password.Enabled);
                Assert.False(access.LoginButton.Enabled);
                access.Password.Text = "pw";
                Assert.True(access.LoginButton.Enabled);

                access.UsrName.Text = "";
                Assert.False(access.Password.Enabled);
                Assert.Equal("", access.Password.Text);
                Assert.False(access.LoginButton.Enabled);

                access.UsrName.Text = "nobody";
                access.Password.Text = "pw";
                // Enter in the password box sends one REST logon, seen as one more POST to
                // /Production/session.
                var restLogons = _server.Count("POST /Production/session");
                host.Call("ControlsKeyDown", access.Password, new KeyEventArgs(Keys.Enter));
                Assert.Equal(restLogons + 1, _server.Count("POST /Production/session"));
            }
        }

        [Fact]
        public void ConnectionToTryFirstFollowsTheUserAndThePriority()
        {
            // Worked cases: with true the internal entry a wins, with false the plain b wins, a
            // list holding only a returns a either way, a priority of internal with a trailing
            // space does not count as internal so b is picked, and an empty list throws.
            var internalEntry = new Connection { URL = "a", Priority = Connection.PRIORITY_INTERNAL };
            var plain = new Connection { URL = "b" };
            var both = new List<Connection> { internalEntry, plain };

            Assert.Same(internalEntry, LogonForm.ConnectionToTryFirst(both, true));
            Assert.Same(plain, LogonForm.ConnectionToTryFirst(both, false));
            Assert.Same(internalEntry, LogonForm.ConnectionToTryFirst(new List<Connection> { internalEntry }, false));
            var noInternal = new List<Connection> { plain, new Connection { URL = "c", Priority = "internal " } };
            Assert.Same(plain, LogonForm.ConnectionToTryFirst(noInternal, true));
            Assert.Throws<ArgumentOutOfRangeException>(() => LogonForm.ConnectionToTryFirst(new List<Connection>(), true));
        }

        /// <summary>
        /// Stores the four arguments in call order so the test can compare them with those passed
        /// to TokenResponseSetter.
        /// </summary>
        private class RecordingTokenManager : IRestfulTokenManager
        {
            public object[] Received;

            public void SetSecurityTokens(AccountModel accountModel, Parameter xSecurityToken, Parameter cst, Parameter account)
            {
                Received = new object[] { accountModel, xSecurityToken, cst, account };
            }
        }

        [Fact]
        public void TokenResponseSetterHandsTheTokensToTheManager()
        {
            var manager = new RecordingTokenManager();
            var model = new AccountModel();
            var token = new Parameter("X-SECURITY-TOKEN", "t", ParameterType.HttpHeader);
            var cst = new Parameter("CST", "c", ParameterType.HttpHeader);

            // The setter must pass every argument through as the same object, including a null
            // account.
            new TokenResponseSetter(manager).SetSecurityTokens(model, token, cst, null);

            Assert.Equal(new object[] { model, token, cst, null }, manager.Received);
        }

        [Fact]
        public void UserGroupMapperMatchesConfiguredPrefixesAndOnlyUserGroupsAsUsers()
        {
            // Once a SOAP proxy has run, Mono's System.Web answers for the application settings, so
            // the mapper reads App.config in a domain of its own.
            RunInOwnDomain(AppDomain.CurrentDomain.SetupInformation, CheckUserGroupMapper);

            // Without the two Dev group names a group matches neither, and nothing throws.
            var setup = AppDomain.CurrentDomain.SetupInformation;
            // The second domain's setup points at a temporary config holding only the user and
            // admin group names.
            setup.ConfigurationFile = Path.Combine(Path.GetTempPath(), "mapper-no-dev.config");
            File.WriteAllText(setup.ConfigurationFile, "<configuration><appSettings>" +
                "<add key=\"L2Logon_LDAP_Group\" value=\"CN=L2Users\" /><add key=\"L2Logon_LDAP_Admin_Group\" value=\"CN=L2Admins\" />" +
                "</appSettings></configuration>");
            RunInOwnDomain(setup, CheckUserGroupMapperWithoutDevGroups);
        }

        /// <summary>
        /// Runs the check in a new application domain built from the given setup and unloads the
        /// domain in finally, so a failing assertion does not leave it loaded.
        /// </summary>
        private static void RunInOwnDomain(AppDomainSetup setup, CrossAppDomainDelegate check)
        {
            var domain = AppDomain.CreateDomain("mapper", null, setup);
            try
            {
                domain.DoCallBack(check);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// With no Dev names configured, CN=L2DevUsers matches neither check, while CN=L2Users
        /// still passes IsL2User.
        /// </summary>
        private static void CheckUserGroupMapperWithoutDevGroups()
        {
            var mapper = new UserGroupMapper();

            Assert.False(mapper.IsL2UserGroup("CN=L2DevUsers,OU=Groups"));
            Assert.False(mapper.IsL2User("CN=L2DevUsers,OU=Groups"));
            Assert.True(mapper.IsL2User("CN=L2Users,OU=Groups"));
        }

        /// <summary>
        /// Against App.config the admin group is an L2 group but not a user, the Dev user group is
        /// a user, and matching depends on leading position and case: the same name later in the
        /// string or in lower case does not match.
        /// </summary>
        private static void CheckUserGroupMapper()
        {
            var mapper = new UserGroupMapper();

            Assert.True(mapper.IsL2UserGroup("CN=L2Admins,OU=Groups"));
            Assert.False(mapper.IsL2User("CN=L2Admins,OU=Groups"));
            Assert.True(mapper.IsL2User("CN=L2DevUsers,OU=Groups"));
            Assert.False(mapper.IsL2UserGroup("OU=Groups,CN=L2Users"));
            Assert.False(mapper.IsL2UserGroup("cn=l2users"));
        }
    }
}
