// Plain stand-in for the L2 diagnostics program that the logon window starts: a window titled
// "Troubleshooter" showing the folder it was started from.
using System;
using System.IO;
using System.Windows.Forms;

namespace Troubleshooter
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var form = new Form { Text = "Troubleshooter", Width = 480, Height = 120 };
            form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Started from " + Directory.GetCurrentDirectory() });
            Application.Run(form);
        }
    }
}
