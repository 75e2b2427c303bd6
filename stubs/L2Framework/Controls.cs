// Stand-ins for the L2 common controls: the snapping form, the picture button, the patcher list,
// the small waiting and disconnection dialogs, the application commands and the instance checker.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using L2.Business;
using L2.Messaging;

namespace L2.CommonControls
{
    /// <summary>Snaps to an edge of the working area when moved within 10 px of it.</summary>
    public class SnapableForm : Form
    {
        private const int SnapDistance = 10;

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            var area = Screen.FromControl(this).WorkingArea;
            if (Math.Abs(Left - area.Left) < SnapDistance) Left = area.Left;
            if (Math.Abs(Top - area.Top) < SnapDistance) Top = area.Top;
            if (Math.Abs(area.Right - Right) < SnapDistance) Left = area.Right - Width;
            if (Math.Abs(area.Bottom - Bottom) < SnapDistance) Top = area.Bottom - Height;
        }
    }

    /// <summary>A button drawn from pictures for its states, with an icon and a centred label.</summary>
    public class GraphicsButton : Button
    {
        private bool _highlit, _depressed;

        public bool AllowKeyboard { get; set; }
        public bool DrawDropDownArrow { get; set; }
        public bool DrawFocusRectangle { get; set; }
        public Image Normal { get; set; }
        public Image Highlit { get; set; }
        public Image Depressed { get; set; }
        public Image Disabled { get; set; }
        public Image Icon { get; set; }
        public Color LabelColor { get; set; }
        public Font LabelFont { get; set; }
        public string LabelText { get; set; }

        protected override void OnMouseEnter(EventArgs e) { _highlit = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _highlit = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _depressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _depressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var picture = !Enabled ? Disabled : _depressed ? Depressed : _highlit ? Highlit : Normal;
            if (picture != null)
                e.Graphics.DrawImage(picture, ClientRectangle);
            if (Icon != null)
                e.Graphics.DrawImage(Icon, 2, (Height - Icon.Height) / 2);
            TextRenderer.DrawText(e.Graphics, LabelText, LabelFont ?? Font, ClientRectangle, LabelColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>Lists the lines of Patchers.txt in the working folder.</summary>
    public class PatcherCombo : ComboBox
    {
        public PatcherCombo()
        {
            if (File.Exists("Patchers.txt"))
                foreach (var line in File.ReadAllLines("Patchers.txt"))
                    if (line.Trim().Length > 0)
                        Items.Add(line.Trim());
        }
    }

    /// <summary>A small dialog showing its reason with an OK button.</summary>
    public class ReasonForm : Form
    {
        private readonly Label _reason = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public ReasonForm(string title)
        {
            Text = title;
            ClientSize = new Size(360, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            ok.Click += (sender, e) => Close();
            Controls.Add(_reason);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        public string Reason
        {
            get { return _reason.Text; }
            set { _reason.Text = value; }
        }
    }

    public class WaitingForm : ReasonForm
    {
        public WaitingForm() : base("L2 Logon")
        {
            Reason = "Waiting for the running L2 instance to close...";
        }

        /// <summary>May be called from any thread.</summary>
        public void CloseNow()
        {
            if (InvokeRequired)
                BeginInvoke((MethodInvoker)Close);
            else
                Close();
        }
    }

    public class DisconnectErrorForm : ReasonForm
    {
        public DisconnectErrorForm() : base("L2 Disconnected") { }

        public void OnConnectionFailure(string urls)
        {
            Reason = "Unable to connect to L2. Connections tried: " + urls;
        }
    }

    public class DisconnectRemoteLogonForm : ReasonForm
    {
        public DisconnectRemoteLogonForm() : base("L2 Logged On Elsewhere") { }
    }

    public static class CommonCommands
    {
        public static void ExitApplication()
        {
            Application.Exit();
        }

        /// <summary>Drops the messaging link without events and clears the logon information.</summary>
        public static void ResetApplication()
        {
            SecomConnection.Instance.Disconnect();
            LogonInfo.Instance.SecomInfo = null;
            LogonInfo.Instance.WebServiceInfo = null;
        }
    }
}

namespace L2.CommonControls.InstanceChecker
{
    /// <summary>Tells whether another process of this program is running and asks it to close.</summary>
    public class InstanceChecker
    {
        private static InstanceChecker _instance;

        public static InstanceChecker GetInstance(bool create)
        {
            if (_instance == null && create)
                _instance = new InstanceChecker();
            return _instance;
        }

        private static Process[] Others()
        {
            var current = Process.GetCurrentProcess();
            return Array.FindAll(Process.GetProcessesByName(current.ProcessName), p => p.Id != current.Id);
        }

        public bool CanStartNewInstanceNow()
        {
            return Others().Length == 0;
        }

        public void BeginTermination()
        {
            foreach (var process in Others())
                process.CloseMainWindow();
        }

        public void ClearDown()
        {
            _instance = null;
        }
    }
}

namespace DealingRest.Controls
{
    /// <summary>Shows the details of a message raised by the popup panel.</summary>
    public class ExceptionFrm : L2.CommonControls.ReasonForm
    {
        public ExceptionFrm() : base("Details") { }
    }
}

namespace DealingRest.Utils
{
    public static class PopupPanelHelper
    {
        /// <summary>
        /// A panel across the top of the owner showing the message on the colour; a click removes it
        /// and shows the details form with the message.
        /// </summary>
        public static void ShowPopupPanel(Control owner, string message, Color colour, Controls.ExceptionFrm detailsForm)
        {
            var panel = new Label
            {
                Name = "PopupPanel",
                Text = message,
                BackColor = colour,
                ForeColor = Color.White,
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter
            };
            panel.Click += (sender, e) =>
            {
                owner.Controls.Remove(panel);
                panel.Dispose();
                detailsForm.Reason = message;
                detailsForm.Show(owner);
            };
            owner.Controls.Add(panel);
            panel.BringToFront();
        }
    }
}
