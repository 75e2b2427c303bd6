/*
 * Provides the shared test setup. ServerFixture starts one StubServer for the "L2" collection and
 * lets tests count or post its request lines. Host creates a LogonForm only after writing the
 * registry Administrator value; it shows the form and uses a UI timer to record and close modal
 * dialogs while tests pump messages. Ui adds message pumping with a timeout, private-field reading
 * through reflection, and file swaps that undo themselves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using L2.Business;
using L2.CommonControls;
using L2StubServer;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace L2Logon.Tests
{
    /// <summary>One stub server for the whole run, on the ports that App.config and the Connection files name.</summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// The relative "users.xml" is resolved against the working folder of the test run.
        /// </summary>
        public readonly StubServer Server = new StubServer("users.xml", 8400, 7000);

        public ServerFixture()
        {
            Server.Start();
        }

        /// <summary>
        /// This locks the same list that the server's threads lock while adding lines. It matches
        /// by prefix, so "POST /Production/session" counts such lines whatever query follows.
        /// </summary>
        public int Count(string start)
        {
            lock (Server.Requests)
                return Server.Requests.FindAll(r => r.StartsWith(start)).Count;
        }

        public bool Saw(string start)
        {
            return Count(start) > 0;
        }

        /// <summary>
        /// Sends an empty POST straight to localhost with no proxy, for example to one of the
        /// server's /secom/ control paths.
        /// </summary>
        public void Post(string pathAndQuery)
        {
            using (var client = new WebClient { Proxy = null })
                client.UploadString("http://localhost:8400" + pathAndQuery, "");
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one ServerFixture for every class in this collection and disposes it after the
    /// last one.
    /// </summary>
    [CollectionDefinition("L2")]
    public class L2Collection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// A LogonForm shown on the test's thread. Modal dialogs and message boxes are recorded as
    /// "caption: text" and closed.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly LogonForm Form;
        public readonly ILogonFormTestAccess Access;
        public readonly List<string> Dialogs = new List<string>();
        public bool LoggedOn;
        /// <summary>
        /// A Forms timer ticks on the pumping thread, so dialogs get closed whenever a test pumps
        /// through Ui.WaitFor or Ui.Pump.
        /// </summary>
        private readonly System.Windows.Forms.Timer _watcher = new System.Windows.Forms.Timer { Interval = 100 };

        public Host(string administrator = null, Action<LogonForm> beforeShow = null)
        {
            // The value is written before the form is constructed.
            SetAdministrator(administrator);
            Form = new LogonForm();
            Access = Form;
            Form.LoggedOn += (s, e) => LoggedOn = true;
            if (beforeShow != null)
                beforeShow(Form);
            _watcher.Tick += CloseDialogs;
            _watcher.Start();
            Form.Show();
            // Lets the messages queued by showing the form run before the test starts.
            Ui.Pump(300);
        }

        public static void SetAdministrator(string value)
        {
            // CreateSubKey opens the key, or creates it if it is absent. DeleteValue with false
            // does not throw when the value is missing.
            using (var key = Registry.CurrentUser.CreateSubKey("IG"))
            {
                if (value == null)
                    key.DeleteValue("Administrator", false);
                else
                    key.SetValue("Administrator", value);
            }
        }

        private void CloseDialogs(object sender, EventArgs e)
        {
            // The forms are copied to a list first, because closing a form changes
            // Application.OpenForms during the loop.
            foreach (Form form in new List<Form>(Application.OpenForms.Cast()))
            {
                if (!form.Modal)
                    continue;
                // Any form that is not a ReasonForm is read through a private "msgbox_text" field,
                // and Ui.Field throws MissingFieldException if that field is absent. An entry
                // looks like "L2 Logon: Unable to find ...".
                var text = form is ReasonForm ? ((ReasonForm)form).Reason : Ui.Field<string>(form, "msgbox_text");
                Dialogs.Add(form.Text + ": " + text);
                form.Close();
            }
        }

        public T Field<T>(string name)
        {
            return Ui.Field<T>(Form, name);
        }

        public object Call(string name, params object[] args)
        {
            return typeof(LogonForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);
        }

        public string Status
        {
            get { return Field<Label>("labelStatus").Text; }
        }

        public void LogOn(string user, string password)
        {
            Access.UsrName.Text = user;
            Access.Password.Text = password;
            Access.LoginButton.PerformClick();
        }

        public void Dispose()
        {
            _watcher.Stop();
            // Delegate equality compares target and method, so this new delegate removes the
            // form's own InstanceInitComplete handler from the singleton.
            InitEvent.Instance.InitComplete -= (Action)Delegate.CreateDelegate(typeof(Action), Form, "InstanceInitComplete");
            CommonCommands.ResetApplication();
            Form.Dispose();
            // Clears the value so that the next Host starts as a non-administrator unless one is
            // given.
            SetAdministrator(null);
            Ui.Pump(200);
        }
    }

    public static class Ui
    {
        /// <summary>
        /// FormCollection is not generic, so this yields typed forms for LINQ.
        /// </summary>
        public static IEnumerable<Form> Cast(this FormCollection forms)
        {
            foreach (Form form in forms)
                yield return form;
        }

        /// <summary>Pumps messages until the condition holds; false after the timeout.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before any pumping, so a condition that already holds
            // returns true at once. Otherwise it pumps every 10 ms and gives up after about 10 s
            // by default.
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static void Pump(int milliseconds)
        {
            // The condition never holds, so this always pumps for the full time and drops the
            // false result.
            WaitFor(() => false, milliseconds);
        }

        public static T Field<T>(object target, string name)
        {
            // Walks up the base types, because GetField with NonPublic does not return private
            // fields declared on a base class.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                    return (T)field.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        /// <summary>Replaces a file in the working folder for the length of a test.</summary>
        public static IDisposable Replace(string file, string content)
        {
            // A null here means the file did not exist, so the restore deletes it instead of
            // rewriting it. Passing null content deletes the file for the test.
            var original = File.Exists(file) ? File.ReadAllText(file) : null;
            if (content == null)
                File.Delete(file);
            else
                File.WriteAllText(file, content);
            return new Restore(() =>
            {
                if (original == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, original);
            });
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _action;
            public Restore(Action action) { _action = action; }
            public void Dispose() { _action(); }
        }
    }
}
