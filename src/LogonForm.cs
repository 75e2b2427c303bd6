/*
 * Runs the logon window for the L2 client, from reading credentials to a connected, logged-in
 * session. OnLoad reads the current user's registry to decide administrator mode and fills the
 * environment tables, then Go either starts an automatic logon or waits for input. InitiateLogon
 * prepares the environment and starts the instrument download on a pool thread. DoLoading then
 * tries the REST login and falls back to the SOAP web service, picks a connection file and
 * connects through SecomConnection. The connection events send a FIX logon, and OnBusinessMessage
 * handles the reply, requests sub-accounts and ends by raising LoggedOn. Failed connections move
 * on to the next untried entry, and some server error codes end the session. The key, the L2 user
 * name and the connection list are shared fields written during logon and read by every later
 * step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Timers;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.Xml;
using L2.Business;
using L2.Business.Rest.Comms;
using L2.Business.Rest.Utils;
using L2.CommonControls;
using L2.CommonControls.InstanceChecker;
using DealingRest.Utils;
using DealingRest.Controls;
using L2.GeneralFunctionLibrary.Instrument;
using L2.GeneralFunctionLibrary.Logger;
using L2.GeneralFunctionLibrary.RemoteConfigSystem;
using L2.GeneralFunctionLibrary.Translator;
using L2.Messaging;
using L2Logon.UserDiagnostics;
using L2.GeneralFunctionLibrary.InstrumentDatabase;
using L2.Business.Rest.Session;
using L2.GeneralFunctionLibrary;
using L2.GeneralFunctionLibrary.Fix;
using L2Logon.Properties;
using L2Logon.WebSvc;

using Microsoft.Win32;

namespace L2Logon
{
    /// <summary>
    /// Implements ILogonFormTestAccess explicitly, so tests can reach the private controls while
    /// they stay hidden from ordinary callers.
    /// </summary>
    public class LogonForm : SnapableForm, ILogonFormTestAccess
    {
        /// <summary>
        /// Holds the logon reply as FIX text after OnBusinessMessage has rewritten its
        /// PreviewRelease field; the same text is copied to LogonInfo.SecomInfo.
        /// </summary>
        private string _logonMessage = string.Empty;
        /// <summary>
        /// Set through PatchVersion and sent in ReservedUse1 of both the logon and logout FIX
        /// messages; it is also passed to the sub-account request. It stays empty unless a caller
        /// sets it.
        /// </summary>
        private string _patchVersionNum = string.Empty;

        /// <summary>
        /// Replaced with a fresh timer in OnLoad. Ctrl+D starts it and any key release stops it, so
        /// its tick only fires after the shortcut has been held for the whole interval.
        /// </summary>
        private System.Windows.Forms.Timer _shortcutCheckerTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// FIX message type that GenerateMessage stamps on the web-service details message stored
        /// in LogonInfo.
        /// </summary>
        private const string LogonDetailsRequest = "U+";
        /// <summary>
        /// Sent as the message type when the form closes after a completed logon; incoming messages
        /// of this type are dropped by OnBusinessMessage.
        /// </summary>
        private const string LogoutMsgtype = "5";
        /// <summary>
        /// Lower-case prefix used by the demo check box logic with case-sensitive StartsWith. The
        /// login and environment code instead checks for "DEMO-".
        /// </summary>
        private const string DemoUsernamePrefix = "demo-";
        private const string LOGON_ERROR = "Logon Error";
        /// <summary>
        /// Relative path, so it is resolved against the working directory. A Pre-Production logon
        /// stops before any loading unless this file exists.
        /// </summary>
        private const string BrowserControlPreProd = ".\\IEControl_PreProd.xml";
        private const string BrowserPreProdNotFound = "Unable to find IEControl_PreProd.xml file. This file is necessary to logon to Pre-Production";

        #region delegates

        private delegate void SetStateCallback(L2Connection.TransportCode code);
        /// <summary>
        /// Used by SetVisibleState to repost itself onto the UI thread when it is called from
        /// another thread.
        /// </summary>
        private delegate void VisibleState(bool bState);
        private delegate void RegisterInterestCallback(string strInterest);
        private delegate void UnregisterInterestCallback(string strInterest);
        private delegate void ShutdownCallback();
        private delegate void sendLocalMessageCallback(string strMessage, string strFamily, string strName);

        #endregion

        #region data members

        /// <summary>
        /// A System.Timers timer, so Elapsed runs on a pool thread rather than the UI thread; it
        /// polls every InstanceCheckerInterval milliseconds.
        /// </summary>
        private readonly System.Timers.Timer _instanceControlTimer = new System.Timers.Timer();
        private const int InstanceCheckerInterval = 1000;

        /// <summary>
        /// Set only by LoadRegistrySettings. It controls the admin panel, the demo check box and
        /// how the environment, authentication URL and connection file are chosen.
        /// </summary>
        private bool _isAdmin;
        /// <summary>
        /// Keyed by environment name and mapping to SOAP authentication URLs; administrators see it
        /// bound to URLSelection. It has no "Default" key, unlike _connectionFiles.
        /// </summary>
        private Dictionary<string, string> _authenticationUrls;
        /// <summary>
        /// Keyed by environment name and mapping to connection configuration file names. DoLoading
        /// indexes it with "Default", "Demo" or the auto-logon environment, so a missing key
        /// throws.
        /// </summary>
        private Dictionary<string, string> _connectionFiles;

        /// <summary>
        /// The patcher combo appears only when both flags are true. A caller sets this one; this
        /// form sets the other from the admin registry value or the Ctrl+D shortcut.
        /// </summary>
        private bool _canShowPatcherCombo;
        private bool _wantToShowPatcherCombo;

        /// <summary>
        /// Built once the connection succeeds: the Windows user, host, installed .NET versions and
        /// OS. It is sent as the logon Text and passed to the sub-account request.
        /// </summary>
        private string _userText;
        private string _hostName;

        /// <summary>
        /// Filled by L2ConnectionDetails.ParseConfigFile. The order of ConnectionList decides which
        /// server is tried first and which comes next after a failure.
        /// </summary>
        private L2ConnectionDetails _connections;
        /// <summary>
        /// The server currently being connected to. On failure it is marked failed and replaced by
        /// the next candidate, or set to null when none remain.
        /// </summary>
        private Connection _connectionBeingAttempted;
        /// <summary>
        /// The key and L2 user name come from whichever login succeeded, REST or web service.
        /// DoLoading refuses to connect if either is empty, and both are passed to every Connect
        /// call.
        /// </summary>
        private string _kek;
        private string _l2Username;

        /// <summary>
        /// Created in the constructor and disposed when the sub-account download completes.
        /// </summary>
        private readonly SubAccountRequestHandler _subAccountRequestHandler;
        private bool _allowedToRun;

        /// <summary>
        /// The four auto-logon fields are set only by SetLogonDetails. With two-factor
        /// authentication the password is cleared and auto-login is turned off.
        /// </summary>
        private string _autoLogonAuthentication;
        private string _autoLogonEnv;
        private bool _doAutoLogin;
        private bool _isTwoFactorAuthentication;
        /// <summary>
        /// Refreshes the exchange download count on the status label every 500 ms between
        /// ShowInstrumentDBUpdateMessage and ShowLoadingUserSettingsMessage.
        /// </summary>
        private System.Windows.Forms.Timer _exchangeDownloadTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Becomes true only when LoggedOn is actually raised. Form1FormClosing sends a logout
        /// message only in that case.
        /// </summary>
        private bool _logged;
        private bool _forcePatch;
        private WaitingForm _waitingForm;

        /// <summary>
        /// Result of the SOAP fallback login. PerformWebServiceLogin overwrites it with null when
        /// that login fails.
        /// </summary>
        private WebSvc.AuthenticatedL2Client _vo;

        private LoginResponse _loginResponse;

        /// <summary>
        /// Directory catalog and group mapper used only by LogUserCredentials for administrators,
        /// where group matches are just logged.
        /// </summary>
        private L2GlobalCatalog _catalog = new L2GlobalCatalog();
        private UserGroupMapper _groupMapper = new UserGroupMapper();

        #endregion

        #region controls

        private IContainer components = null;
        private GraphicsButton Login;
        private TextBox UsrName;
        private TextBox Password;
        private NotifyIcon L2NotifyIcon;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem Restore1;
        private ToolStripMenuItem CloseApp;
        private Label label1;
        private Label label2;
        private ComboBox URLSelection;
        private Label Authentication_Label;
        private Panel AdminPanel;
        private Label L2Instance_Label;
        private ComboBox L2InstanceSelection;
        private GraphicsButton Logout;
        private PictureBox pictureProgress;
        private Label labelStatus;
        private PictureBox pictureDiagnostics;
        private ToolTip toolTip1;
        private PictureBox pictureL2Logo;
        private CheckBox chkDemo;
        private PatcherCombo patcherCombo1;
        private Label label3;
        private PictureBox pictureUserDiag;
        private Label labelMIFIDIIWarning;

        #endregion

        /// <summary>
        /// Raised once with this form as sender and null arguments, either after the sub-account
        /// download or straight from the logon reply when it carries a patch.
        /// </summary>
        public event EventHandler LoggedOn;

        #region Constructors

        /// <summary>
        /// Subscribes to the SecomConnection singleton's events. Those events can arrive off the UI
        /// thread, so each handler marshals back with Invoke or BeginInvoke.
        /// </summary>
        public LogonForm()
        {
            InitializeComponent();

            SecomConnection.Instance.ErrorMessage += Instance_ErrorMessage;
            SecomConnection.Instance.ConnectionAttemptFailed += InstanceConnectionAttemptFailed;
            SecomConnection.Instance.ConnectionAttemptSucceeded += Instance_ConnectionAttemptSucceeded;
            SecomConnection.Instance.ReconnectionAttemptSucceeded += InstanceReconnectionAttemptSucceeded;

            // The requester's completion event drives the final logon step in
            // SubAccountRequesterDownloadCompleteEvent.
            var subAccountRequester = new SubAccountRequester();
            subAccountRequester.DownloadCompleteEvent += SubAccountRequesterDownloadCompleteEvent;
            _subAccountRequestHandler = new SubAccountRequestHandler(subAccountRequester);

            _exchangeDownloadTimer.Tick += _exchangeDownloadTimer_Tick;
            _exchangeDownloadTimer.Interval = 500;

            labelMIFIDIIWarning.Text =
                "IMPORTANT. You will not be able to trade with this login. To do so you need to login with your Windows username and password. This is a regulatory requirement of MiFID II.";
        }

        #endregion

        /// <summary>
        /// Reads live counters from ExchangeCounter on every 500 ms tick, for example "Received 3
        /// of 10".
        /// </summary>
        private void _exchangeDownloadTimer_Tick(object sender, EventArgs e)
        {
            labelStatus.Text = string.Format("Downloading Exchanges. Received {0} of {1}", ExchangeCounter.Instance.Recieved, ExchangeCounter.Instance.Requested);
        }

        /// <summary>
        /// Final step of the logon chain. It hooks InitComplete so that initialisation switches the
        /// form to logged-in mode and minimises it. _logged is set only when a LoggedOn subscriber
        /// exists, so with no subscriber no logout is sent on close.
        /// </summary>
        private void SubAccountRequesterDownloadCompleteEvent(object sender, EventArgs e)
        {
            if (_subAccountRequestHandler != null)
            {
                _subAccountRequestHandler.Dispose();
            }

            InitEvent.Instance.InitComplete += InstanceInitComplete;

            if (LoggedOn != null)
            {
                _logged = true;

                LoggedOn(this, null);
            }
        }

        /// <summary>
        /// Once the checker allows a new instance, polling stops and the waiting dialog is closed,
        /// which returns OnLoad from ShowDialog. Go then runs on this pool thread, which is why
        /// Go's label update uses Invoke.
        /// </summary>
        private void InstanceControlTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (AllowInstanceChecker)
            {
                if (InstanceChecker.GetInstance(true).CanStartNewInstanceNow())
                {
                    _allowedToRun = true;
                    _instanceControlTimer.Stop();

                    if (_waitingForm != null)
                    {
                        _waitingForm.CloseNow();
                    }

                    InstanceChecker.GetInstance(true).ClearDown();
                    Go();
                }
            }
        }

        #region Properties

        /// <summary>
        /// Indicates whether the logon message from the server requested a forced patch.
        /// </summary>
        public bool ForcePatch
        {
            get
            {
                return _forcePatch;
            }
        }

        /// <summary>
        /// The getter goes through Invoke, so a worker thread can read it; that thread blocks until
        /// the UI thread runs the delegate. The setter does not marshal and ignores null or empty
        /// values.
        /// </summary>
        public string SelectedPatcher
        {
            get
            {
                string retVal = String.Empty;
                Invoke((MethodInvoker)delegate
                {
                    retVal = (string)patcherCombo1.SelectedItem;
                });
                return retVal;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    patcherCombo1.SelectedItem = value;
                }
            }
        }

        /// <summary>
        /// Invoke makes the read safe from worker threads, and the caller waits for the UI thread.
        /// UserPassword and the two environment properties below use the same pattern.
        /// </summary>
        public string UserName
        {
            get
            {
                string retVal = String.Empty;
                Invoke((MethodInvoker)delegate
                {
                    retVal = UsrName.Text;
                });
                return retVal;
            }
        }

        public string UserPassword
        {
            get
            {
                string retVal = String.Empty;
                Invoke((MethodInvoker)delegate
                {
                    retVal = Password.Text;
                });
                return retVal;
            }
        }

        public bool CanShowPatcherCombo
        {
            get { return _canShowPatcherCombo; }
            set { _canShowPatcherCombo = value; }
        }

        private bool WantToShowPatcherCombo
        {
            get { return _wantToShowPatcherCombo; }
            set { _wantToShowPatcherCombo = value; }
        }

        /// <summary>
        /// Returns the combo's displayed text, such as "Production", not the bound file name.
        /// OnBusinessMessage passes it to IsProdEnvironment.
        /// </summary>
        public string LoginEnvironment
        {
            get
            {
                string retVal = String.Empty;
                Invoke((MethodInvoker)delegate
                {
                    retVal = L2InstanceSelection.Text;
                });
                return retVal;
            }
        }

        public string LoginAuthService
        {
            get
            {
                string retVal = String.Empty;
                Invoke((MethodInvoker)delegate
                {
                    retVal = URLSelection.Text;
                });
                return retVal;
            }
        }
        #endregion

        /// <summary>
        /// Handles every Management message. The whole body runs on the UI thread through Invoke,
        /// so the connection thread waits until it finishes. Only a FIX logon reply that carries
        /// ExchangeMappings and Text moves the logon forward.
        /// </summary>
        private void OnBusinessMessage(string theMessage, string theGroup, int messageId, string theServer)
        {
            Invoke((MethodInvoker)delegate
            {
                // Text wrapped in angle brackets is treated as XML and passed over. Everything
                // else is parsed as FIX.
                if (theMessage.StartsWith("<") && theMessage.EndsWith(">"))
                {
                    //Do nothing
                }
                else //FIXMessage
                {
                    FixMessage message;
                    try
                    {
                        message = new FixMessage(theMessage);
                    }
                    catch
                    {
                        return; //we will ignore any trash these servers send our way quietly.
                    }

                    // A logout echo or a sub-account reply is not a logon reply, so it must not
                    // restart the sub-account request.
                    if (message.Exists(FixTag.MsgType) && message.GetEntry(FixTag.MsgType).Value == LogoutMsgtype)
                        return;

                    if (message.Exists(FixTag.MsgType) && message.GetEntry(FixTag.MsgType).Value == SubAccountRequester.MessageTypeUusad)
                        return;

                    Logger.Log(LogLevel.VERBOSE, "Logon Message received:\n" + theMessage);

                    // Only ExchangeMappings and Text are required; exists is AND-ed over those
                    // two. PreviewRelease is optional and is tracked on its own in hasPatch.
                    bool exists = true;
                    FixEntry patch = null;
                    bool hasPatch = message.TryGet(FixTag.PreviewRelease, ref patch);

                    FixEntry exchangeMappings = null;
                    exists &= message.TryGet(FixTag.ExchangeMappings, ref exchangeMappings);
                    FixEntry features = null;
                    exists &= message.TryGet(FixTag.Text, ref features);

                    // When a required tag is missing, the box is the only effect: no counters are
                    // set, nothing is requested and LoggedOn is not raised from this message.
                    if (!exists)
                    {
                        MessageBox.Show("Logon String Missing Required Data", "Info");
                    }
                    else
                    {
                        FixEntry uid = null;
                        message.TryGet(FixTag.ReservedUse1, ref uid);

                        // The order and quote counters are seeded only when their tags exist and
                        // parse as Int32; otherwise UserManager keeps its current values.
                        int nNextStartingOrderID;
                        if (uid != null)
                            if (Int32.TryParse(uid.Value, out nNextStartingOrderID))
                                UserManager.SetOrderID(nNextStartingOrderID);

                        FixEntry quoteUid = null;
                        message.TryGet(FixTag.ReservedUse2, ref quoteUid);

                        int nNextStartingQuoteId;

                        if (quoteUid != null)
                            if (Int32.TryParse(quoteUid.Value, out nNextStartingQuoteId))
                                UserManager.SetQuoteID(nNextStartingQuoteId);

                        string locale;
                        message.TryGet(FixTag.NyseEnhancedDataFeed, out locale);

                        string l2UsrName;
                        message.TryGet(FixTag.Account, out l2UsrName);

                        // Comma-joined request data. For example, account "A1", L2 user "U1",
                        // dated-option feature present, mappings "M" and locale "L" give
                        // "A1,U1,Y,M,L". A missing locale or account formats as empty.
                        var subAccountRequestString = String.Format("{0},{1},{2},{3},{4}", 
                            l2UsrName, 
                            _l2Username, 
                            features.Value.Contains(SubAccountRequester.L2SubAccountDatedOptionFeatureString) ? "Y" : "N",
                            exchangeMappings.Value, locale);
                        
                        // The request data is appended to the patch text with a '*' separator:
                        // patch "P" becomes "P*A1,U1,Y,M,L", while an empty patch becomes just
                        // "A1,U1,Y,M,L".
                        if (hasPatch && patch != null)
                        {
                            var patchText = patch.Value;
                            patchText += (string.IsNullOrEmpty(patchText) ? string.Empty : "*") + subAccountRequestString;
                            message.Set(FixTag.PreviewRelease, patchText);
                        }

                        string consolidatedMarkets;
                        if (message.TryGet(FixTag.XmlData, out consolidatedMarkets))
                        {
                            UserManager.SetOpenOverrideExchanges(consolidatedMarkets);
                        }

                        // ForcePatch is true only when Text contains that exact Feature element,
                        // matched case-sensitively.
                        _forcePatch = features.Value.Contains("<Feature>FORCEPATCH</Feature>");
                        _logonMessage = message.ToString();
                        LogonInfo.Instance.SecomInfo = _logonMessage;

                        FixEntry lastMifidError = null;
                        // The compliance flag is cleared only when all of these hold: a Production
                        // or Default environment, a login that was not LDAP, and a LastMifidError
                        // tag equal to FIELD_Y ignoring case.
                        if (LogonForm.IsProdEnvironment(this.LoginEnvironment) &&
                            !MainSessionView.Instance.WasLoginLDAP &&
                            (message != null && message.TryGet(FixTag.LastMifidError, ref lastMifidError)) &&
                            !string.IsNullOrEmpty(lastMifidError.Value) &&
                            string.Compare(lastMifidError.Value, MainSessionView.FIELD_Y, true) == 0)
                        {
                            MainSessionView.Instance.IsMifid2Compliant = false;
                        }

                        string hft;
                        string soh;
                        message.TryGet(FixTag.HFTClients, out hft);
                        message.TryGet(FixTag.SOHProvisioningEntity, out soh);
                        // Missing tags become empty strings, so SOH "S" with no HFT value stores
                        // "S,".
                        hft = (hft == null) ? string.Empty : hft;
                        soh = (soh == null) ? string.Empty : soh;
                        UserManager.SetHFTClients(soh + ',' + hft);

                        // Without a patch, the requester fetches sub-accounts and its completion
                        // event finishes the logon. With a patch, that completion handler is
                        // called at once.
                        if (!hasPatch)
                        {
                            if (_subAccountRequestHandler != null)
                            {
                                _subAccountRequestHandler.RequestSubAccounts(
                                     _l2Username,
                                     _hostName,
                                     _patchVersionNum,
                                     _userText,
                                     subAccountRequestString);
                            }
                        }
                        else
                        {
                            SubAccountRequesterDownloadCompleteEvent(this, null);
                        }

                        RemoteConfigService.Instance.GetAllConfig();
                    }
                }

            });
        }

        #region Form event handlers
        /// <summary>
        /// Case-insensitive, so "production" and "DEFAULT" both count as production.
        /// </summary>
        private static bool IsProdEnvironment(string environment)
        {
            return string.Compare(environment, "Production", true) == 0
                || string.Compare(environment, "Default", true) == 0;
        }

        private static bool AllowInstanceChecker
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Switches the controls to logged-in mode and minimises the form; the Resize handler then
        /// hides it, leaving only the tray icon.
        /// </summary>
        private void InstanceInitComplete()
        {
            LoggedInMode();
            SetVisibleState(false);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The dictionaries and the admin flag are filled before Go, which an auto-logon
            // starts from here and which reads them.
            LoadRegistrySettings();
            // Copies the auto-logon environment and authentication into the combo text. This has
            // an effect only if SetLogonDetails was called before the form loaded.
            SetEnvironmentAndAuthentication();
            // Lets the form see Ctrl+D while focus is in a text box or combo.
            KeyPreview = true;

            _shortcutCheckerTimer = new System.Windows.Forms.Timer();
            _shortcutCheckerTimer.Tick += _shortcutCheckerTimer_Tick;
            _shortcutCheckerTimer.Interval = 3000;

            if (AllowInstanceChecker)
            {
                InstanceChecker instanceChecker = InstanceChecker.GetInstance(true);

                if (!instanceChecker.CanStartNewInstanceNow())
                {
                    instanceChecker.BeginTermination();
                    _instanceControlTimer.Interval = InstanceCheckerInterval;
                    _instanceControlTimer.Elapsed += InstanceControlTimerElapsed;
                    _instanceControlTimer.Start();

                    // ShowDialog blocks here until the timer closes the dialog. If the dialog
                    // closed for any other reason, _allowedToRun is still false and the
                    // application exits.
                    _waitingForm = new WaitingForm();
                    _waitingForm.ShowDialog();

                    if (!_allowedToRun)
                    {
                        _instanceControlTimer.Stop();
                        Application.Exit();
                    }

                    _waitingForm.Dispose();
                }
                else
                    Go();
            }
            else
            {
                Go();
            }

        }

        /// <summary>
        /// One-shot: stopping first means the combo is shown once per hold of the shortcut.
        /// </summary>
        void _shortcutCheckerTimer_Tick(object sender, EventArgs e)
        {
            _shortcutCheckerTimer.Stop();
            WantToShowPatcherCombo = true;
            TryShowPatcherCombo();
        }

        /// <summary>
        /// Only starts the hold timer when the combo is allowed but not yet wanted. The release
        /// handler below stops it, so the combo appears only if Ctrl+D is held for 3000 ms.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            //hard coding Ctrl+D to show the box.
            if (CanShowPatcherCombo && !WantToShowPatcherCombo && (e.KeyData == (Keys.D | Keys.Control)))
            {
                _shortcutCheckerTimer.Start();
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            _shortcutCheckerTimer.Stop();
        }

        /// <summary>
        /// The form is enlarged to a height of 446 so the patcher label and combo, placed low on
        /// the form, can be seen.
        /// </summary>
        private void TryShowPatcherCombo()
        {
            if (CanShowPatcherCombo && WantToShowPatcherCombo)
            {
                label3.Visible = true;
                patcherCombo1.Visible = true;
                Height = 446;
            }
        }
        /// <summary>
        /// Runs after the registry settings are loaded. An administrator gets the patcher combo at
        /// once, auto-logon starts the logon immediately, and two-factor users are left with the
        /// cursor in the password box.
        /// </summary>
        private void Go()
        {
            SetLabelsBasedOnLanguage();

            WantToShowPatcherCombo = DoWeHaveAdminYes();
            TryShowPatcherCombo();

            if (_doAutoLogin)
            {
                InitiateLogon();
            }
            else if (_isTwoFactorAuthentication)
            {
                ActiveControl = Password;
                Activate();
            }
        }

        /// <summary>
        /// Uses Invoke because Go can also be reached from the instance checker's pool thread.
        /// </summary>
        private void SetLabelsBasedOnLanguage()
        {
            Invoke((MethodInvoker)(() =>
            {
                labelStatus.Text = Translator.Instance.GetWord("LogonScreen_PleaseEnterDetailsMessage");
                label1.Text = Translator.Instance.GetWord("LogonScreen_UserName");
                chkDemo.Text = Translator.Instance.GetWord("LogonScreen_DemoTickBox");
                label2.Text = Translator.Instance.GetWord("LogonScreen_Password");
                L2Instance_Label.Text = Translator.Instance.GetWord("LogonScreen_L2Instance");
                Authentication_Label.Text = Translator.Instance.GetWord("LogonScreen_Authentication");
            }));
        }

        /// <summary>
        /// Event generated when we have successfully reconnected to L2 server.
        /// </summary>
        private void InstanceReconnectionAttemptSucceeded()
        {
            Invoke((MethodInvoker)(() => { L2NotifyIcon.ShowBalloonTip(1000, "L2 Information", "L2 reconnected successfully.", ToolTipIcon.Info); }));
        }

        /// <summary>
        /// Method which retrieves the .Net Framework version number from the Windows Registry, on the machine its
        /// currently being run on.
        /// </summary> 
        /// <returns type="List<string>">This method will return a list of strings the user has
        /// installed on the machine its being run on</returns>
        private static List<string> GetDotNetFrameworkVersions()
        {
            // Returns an empty list when the NDP key is missing or the registry read throws; the
            // exception is logged, not rethrown.
            List<string> frameworks = new List<string>();

            try
            {
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    if (ndpKey == null)
                        return frameworks;

                    string[] subkeyNames = ndpKey.GetSubKeyNames();
                    foreach (string version in subkeyNames)
                    {
                        // Only subkeys whose names start with "v" are treated as version entries.
                        if (!version.StartsWith("v"))
                            continue;
                        
                        using (RegistryKey childKey = ndpKey.OpenSubKey(version))
                        {
                            if (childKey == null)
                                continue;

                            var installedVersion = childKey.GetValue("Version", "").ToString();
                            var servicePack = childKey.GetValue("SP", "").ToString();
                            var install = childKey.GetValue("Install", "").ToString();

                            // A top-level entry is listed only when Install is "1" and an SP value
                            // exists, for example "v3.5 (3.5.30729 SP1)".
                            if (!string.Empty.Equals(install) && !string.Empty.Equals(servicePack) && string.Equals(install, "1"))
                                frameworks.Add(String.Format("{0} ({1} SP{2})", version, installedVersion, servicePack));

                            // A key with its own Version is complete. Only keys without one, whose
                            // details sit in subkeys such as Client or Full, are searched further.
                            if (!string.Empty.Equals(installedVersion))
                                continue;

                            string[] subsubkeyNames = childKey.GetSubKeyNames();
                            foreach (string subName in subsubkeyNames)
                            {
                                using (RegistryKey subChildKey = childKey.OpenSubKey(subName))
                                {
                                    if (subChildKey == null)
                                        continue;

                                    installedVersion = subChildKey.GetValue("Version", "").ToString();
                                    // servicePack keeps the parent key's SP unless the subkey has a Version.
                                    // Entries with an SP start with a leading space.
                                    if (!string.Empty.Equals(installedVersion))
                                        servicePack = subChildKey.GetValue("SP", "").ToString();

                                    install = subChildKey.GetValue("Install", "").ToString();

                                    if (string.Empty.Equals(install))         // read a registry entry that appears to be empty, so is excluded from the above key initialization code
                                        continue;

                                    // An entry without an SP value uses the shorter form, version
                                    // then subkey then installed version in brackets, with no
                                    // leading space.
                                    if (!string.Empty.Equals(servicePack) && string.Equals(install, "1"))
                                        frameworks.Add(String.Format(" {0} {1} ({2} SP{3})", version, subName, installedVersion, servicePack));
                                    else if (string.Equals(install, "1"))
                                        frameworks.Add(String.Format("{0} {1} ({2})", version, subName, installedVersion));
                                }

                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogCritical("Failed to retrieve .NET Framework Version: " + e.Message);
            }

            return frameworks;
        }

        /// <summary>
        /// Runs on the UI thread. It registers OnBusinessMessage for the Management group before
        /// sending the FIX logon, so the reply cannot arrive before the handler is in place.
        /// </summary>
        private void Instance_ConnectionAttemptSucceeded()
        {
            Invoke((MethodInvoker)(() =>
            {
                L2NotifyIcon.Icon = new Icon(GetType(), "Resources.L2ApplicationIcon.ico");
                L2NotifyIcon.ShowBalloonTip(1000, "L2 Information", "L2 connected successfully.", ToolTipIcon.Info);

                // This just shuts off the status mouse cursor we get from P/Invokes on Exchange list retrieval.
                UseWaitCursor = false;
                
                // Hides Login and shows Logout while the server logon runs; the inputs stay
                // disabled until the form closes or logs in.
                this.HideControls();

                var user = "";
                try
                {
                    // If the user or host name lookup fails, the error is logged and a placeholder
                    // text is sent in its place.
                    user = WindowsIdentity.GetCurrent().Name;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Problem getting user name", ex);
                }

                try
                {
                    _hostName = Dns.GetHostName();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Problem getting host name", ex);
                }

                SecomConnection.Instance.AddInterest(InterestGroupName.Management, "TX", OnBusinessMessage);

                Logger.LogInfo("SecomConnection.Instance.AddInterest - OnBusinessMessage");

                var frameworks = GetDotNetFrameworkVersions();
                var version = string.Join(", ", frameworks.ToArray());

                _userText = string.Format("{0}, {1}, .NET {2} OS: {3}",
                                          string.IsNullOrEmpty(user) ? "Error Getting User Name" : user,
                                          string.IsNullOrEmpty(_hostName) ? "Error Getting Host Name" : _hostName,
                                          version,
                                          GetOS());

                // Logon request of type "A". Sender and Target both carry the L2 user name, and
                // ReservedUse1 carries the patch version.
                FixMessage message = new FixMessage();
                message.Set(FixTag.MsgType, "A");
                message.Set(FixTag.Sender, _l2Username);
                message.Set(FixTag.Target, _l2Username);
                message.Set(FixTag.ReservedUse1, _patchVersionNum);
                message.Set(FixTag.Text, _userText);
                message.Set(FixTag.EncryptMethod, "2");
                SecomConnection.Instance.SendMessage(message.ToString(), InterestGroupName.Management, UserManager.UserManagerServerName);
            }));
        }

        /// <summary>
        /// Method which gets the operating system version from the Windows Registry, on the machine its
        /// currently being run on, falling back to GetOSFromAPI if the registry gives no result.
        /// </summary>
        /// <returns type="String">This method will return a string which will contains the OS System
        /// Version number on success, on failure it returns "unknown"</returns>
        private String GetOS()
        {
            var os = GetOSFromRegistry();
            
            if (String.IsNullOrWhiteSpace(os))
            {
                Logger.LogInfo("Could not read OS version from registry, trying API");
                os = GetOSFromAPI();
                if (String.IsNullOrWhiteSpace(os))
                {
                    Logger.LogInfo("Could not read OS version from API either");
                    os = "unknown";
                }
            }
            return os;
        }

        /// <summary>
        /// Returns "" when the key or value is missing or any exception occurs, including a value
        /// that is not a string and fails the cast.
        /// </summary>
        private string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key) ?? "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// For example, ProductName "Windows 10 Pro" with no CSDVersion gives "Microsoft Windows 10
        /// Pro". An empty ProductName returns "", which makes GetOS try the API.
        /// </summary>
        private string GetOSFromRegistry()
        {
            var ProductName    = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            var CSDVersion     = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            if (ProductName != "")
            {
                return (ProductName.StartsWith("Microsoft") ? "" : "Microsoft ") + ProductName + (CSDVersion != "" ? " " + CSDVersion : "");
            }
            return "";
        }

        /// <summary>
        /// Maps platform and version numbers to a name; any combination not listed returns "", and
        /// GetOS then reports "unknown". For example, Win32NT 6.1 gives "Windows 7", followed by
        /// the service pack text when there is one.
        /// </summary>
        private String GetOSFromAPI()
        {
            OperatingSystem os = System.Environment.OSVersion;
            Version version = os.Version;

            String operatingSystem = "";

            if (os.Platform == PlatformID.Win32Windows)
            {
                switch (version.Minor)
                {
                    case 0:
                        operatingSystem = "95";
                        break;
                    case 10:
                        if (version.Revision.ToString() == "2222A")
                            operatingSystem = "98SE";
                        else
                            operatingSystem = "98";
                        break;
                    case 90:
                        operatingSystem = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                switch (version.Major)
                {
                    case 3:
                        operatingSystem = "NT 3.51";
                        break;
                    case 4:
                        operatingSystem = "NT 4.0";
                        break;
                    case 5:
                        if (version.Minor == 0)
                            operatingSystem = "2000";
                        else
                            operatingSystem = "XP";
                        break;
                    case 6:
                        if (version.Minor == 0)
                            operatingSystem = "Vista";
                        else if (version.Minor == 1)
                            operatingSystem = "7";
                        else if (version.Minor == 2)
                            operatingSystem = "8 or 10";
                        else
                            operatingSystem = "8.1";
                        break;
                    case 10:
                        operatingSystem = "10";
                        break;
                    default:
                        break;
                }
            }
            if (operatingSystem != "")
            {
                operatingSystem = "Windows " + operatingSystem;
                if (os.ServicePack != "")
                {
                    operatingSystem = operatingSystem + " " + os.ServicePack;
                }
            }

            return operatingSystem;
        }

        /// <summary>
        /// Queued with BeginInvoke on the UI thread. It marks the current server failed and looks
        /// for the next one. Internal users may take any other untried URL; other users skip
        /// internal-priority entries. For example, with entries A (internal), B and C, an external
        /// user whose B fails moves to C, and when C fails the error form lists "B,C".
        /// </summary>
        private void InstanceConnectionAttemptFailed()
        {
            BeginInvoke((MethodInvoker)(() =>
            {
                _connectionBeingAttempted.ConnectionFailed = true;

                var isInternalUser = RestAPI.Instance.IsInternalUser;
                _connectionBeingAttempted = isInternalUser ? _connections.ConnectionList.Find(x => !x.URL.Equals(_connectionBeingAttempted.URL) && !x.ConnectionFailed) : _connections.ConnectionList.Find(x => (string.IsNullOrEmpty(x.Priority) || !x.Priority.Equals(Connection.PRIORITY_INTERNAL, StringComparison.OrdinalIgnoreCase)) && !x.URL.Equals(_connectionBeingAttempted.URL) && !x.ConnectionFailed);

                if (_connectionBeingAttempted != null)
                {
                    Logger.LogInfo(string.Format("Attempting connection to URL {0}", _connectionBeingAttempted.URL));
                    SecomConnection.Instance.Connect(_l2Username, _kek, _connectionBeingAttempted.URL,  _connectionBeingAttempted.Port.Value, _connections.Reconnect.Timeout.Value);
                }
                else
                {
                    // No candidate remains. The form lists every failed URL comma-joined, waits
                    // for the user, then exits the application.
                    DisconnectErrorForm disconnectErrorForm = new DisconnectErrorForm();
                    var failedConnections = _connections.ConnectionList.FindAll(x => x.ConnectionFailed);

                    disconnectErrorForm.OnConnectionFailure(string.Join(",", failedConnections.ConvertAll(x => x.URL).ToArray()));
                    disconnectErrorForm.ShowDialog(this);

                    CommonCommands.ExitApplication();
                    Close();
                }
            }));
        }

        /// <summary>
        /// Acts on five codes only; every other code is ignored. All five show a tray warning
        /// first. 30070 ends the session with an error, 30071 ends it with the remote-logon dialog,
        /// and the other three trigger a reconnect.
        /// </summary>
        private void Instance_ErrorMessage(int errorCode)
        {
            if (errorCode == 30071 || errorCode == 30070 || errorCode == 30043 || errorCode == 30044 || errorCode == 30045)
            {
                Invoke((MethodInvoker)(() =>
                {
                    string reason;
                    if (errorCode == 30071)
                    {
                        reason = "You have been logged on to another service, or another instance of L2 Dealer.\nOnly one session is allowed at a given time.";
                    }
                    else if (errorCode == 30070)
                    {
                        reason = "Your connection to L2 has been terminated\nPlease Contact your account administrator for further assistance";
                    }
                    else
                    {
                        reason = "You have been disconnected - attempting to reconnect...";
                    }
                    L2NotifyIcon.ShowBalloonTip(3000, "L2 Information", reason, ToolTipIcon.Warning);
                    if (errorCode == 30070)
                    {
                        TerminateWithError(reason);
                    }
                    else if (errorCode == 30071)
                    {
                        TerminateRemoteLogon(reason);
                    }
                    else
                    {
                        SecomConnection.Instance.ReConnect();
                    }
                }));
            }
        }

        /// <summary>
        /// Greys the tray icon, resets the application and shows the reason modally before exiting.
        /// The closing handler then sends a logout if the logon had completed.
        /// </summary>
        private void TerminateWithError(string message)
        {
            L2NotifyIcon.Icon = new Icon(GetType(), "Resources.L2ApplicationIconGrey.ico");
            CommonCommands.ResetApplication();

            var disconnectErrorForm = new DisconnectErrorForm { Reason = message };
            disconnectErrorForm.ShowDialog(this);

            CommonCommands.ExitApplication();
            Close();
        }

        private void TerminateRemoteLogon(string message)
        {
            L2NotifyIcon.Icon = new Icon(GetType(), "Resources.L2ApplicationIconGrey.ico");
            CommonCommands.ResetApplication();

            var disconnectRemoteLogonForm = new DisconnectRemoteLogonForm() { Reason = message };
            disconnectRemoteLogonForm.ShowDialog(this);

            CommonCommands.ExitApplication();
            Close();
        }

        /// <summary>
        /// Reposts itself when called off the UI thread. Passing true does nothing. Passing false
        /// minimises the form, which the Resize handler hides, and enables Logout.
        /// </summary>
        private void SetVisibleState(bool bVisible)
        {
            if (InvokeRequired)
                BeginInvoke(new VisibleState(SetVisibleState), new object[] { bVisible });
            else
            {
                if (bVisible)
                {
                    // Show
                }
                else
                {
                    WindowState = FormWindowState.Minimized;
                    Logout.Enabled = true;
                }
            }
        }
        /// <summary>
        /// Shifts each channel of BackColor by 100 in both directions and clamps to 0–255. The
        /// default black gives a dark colour of (0,0,0) and a light one of (100,100,100). The
        /// bell-shaped gradient's centre sits on the right edge, halfway down.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Color DarkC = Color.FromArgb(Math.Max(0, BackColor.R - 100), Math.Max(0, BackColor.G - 100), Math.Max(0, BackColor.B - 100));
            Color LightC = Color.FromArgb(Math.Min(255, BackColor.R + 100), Math.Min(255, BackColor.G + 100), Math.Min(255, BackColor.B + 100));

            Rectangle r = new Rectangle(0, 0, this.Width, this.Height);

            GraphicsPath path = new GraphicsPath();
            path.AddRectangle(r);
            PathGradientBrush brush = new PathGradientBrush(path);
            brush.SetSigmaBellShape(.6f, .9f);
            brush.FocusScales = new PointF(.2f, .99f);
            brush.CenterPoint = new Point(r.Width, r.Height / 2);
            brush.CenterColor = DarkC;
            brush.SurroundColors = new System.Drawing.Color[] { LightC };

            Blend b = new Blend();
            b.Positions = new float[] { 0f, 1f };
            b.Factors = new float[] { .99f, .1f };
            brush.Blend = b;

            e.Graphics.FillRectangle(brush, r);
            brush.Dispose();
            path.Dispose();
        }

        /// <summary>
        /// Keeps the progress bar visible and the diagnostics icon hidden until the form closes or
        /// logs in.
        /// </summary>
        private void HideControls()
        {
            UsrName.Enabled = Password.Enabled = URLSelection.Enabled = L2InstanceSelection.Enabled = false;
            Login.Visible = false;
            Logout.Visible = true;

            pictureProgress.Enabled = pictureProgress.Visible = true;
            pictureDiagnostics.Visible = false;

            labelStatus.Text = Resources.LOADING_LABEL;
        }

        // close the application and call logoff implicitly
        private void Form1FormClosing(object sender, FormClosingEventArgs e)
        {
            // Subscribed in Form1Shown. The work is run through Invoke on the UI thread, and any
            // exception on the way down is swallowed so closing always continues.
            MethodInvoker closingAction = null;
            try
            {
                closingAction = new MethodInvoker(() =>
                {
                    if (_logged)
                    {
                        FixMessage message = new FixMessage();
                        message.Set(FixTag.MsgType, LogoutMsgtype);
                        message.Set(FixTag.Sender, _l2Username);
                        message.Set(FixTag.Target, _l2Username);
                        message.Set(FixTag.ReservedUse1, _patchVersionNum);

                        SecomConnection.Instance.SendMessage(message.ToString(), InterestGroupName.Management, UserManager.UserManagerServerName);
                    }

                    SecomConnection.Instance.RemoveInterest(InterestGroupName.Management, OnBusinessMessage);
                });
                Invoke(closingAction);
            }
            catch
            {
                // Ignore this if something goes wrong on the way down.
            }
        }

        /// <summary>
        /// Minimising hides the form, so only the tray icon stays; Restore shows it again.
        /// </summary>
        private void Form1Resize(object sender, EventArgs e)
        {
            if (FormWindowState.Minimized == WindowState)
                Hide();
        }

        private void NotifyIcon1DoubleClick(object sender, EventArgs e)
        {
            Restore();
        }

        private void RestoreClick(object sender, EventArgs e)
        {
            Restore();
        }

        private void Restore()
        {
            Show();
            WindowState = FormWindowState.Normal;
        }

        private void CloseAppClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Restore is offered only while the window is not in the Normal state.
        /// </summary>
        private void ContextMenuStrip1Opening(object sender, CancelEventArgs e)
        {
            Restore1.Enabled = !(FormWindowState.Normal == WindowState);
        }

        private void LoginClick(object sender, EventArgs e)
        {
            InitiateLogon();
        }

        /// <summary>
        /// DoPreLoading may stop the logon, when the Pre-Production file is missing, before any
        /// control changes. Administrators run a directory role search on a pool thread that then
        /// calls DoLoading; everyone else calls DoLoading directly on the UI thread.
        /// </summary>
        private void InitiateLogon()
        {
            if (!DoPreLoading())
                return;

            LoadingMode();

            Logger.UpdateLoggerLocation(UsrName.Text);
            UserCredentials credentials = new UserCredentials(UsrName.Text, Password.Text);

            //Force competition of update of config files
            RemoteConfigService.Instance.SetUserAccount(UsrName.Text.ToLower());

            PerformanceTracker.Instance.UserAccount = UsrName.Text;
            PerformanceTracker.Instance.StartUpTimeStart();

            // Delete Download Instruments directories from .\Config\username\Instruments
            if (Directory.Exists(@".\Config\" + UsrName.Text.ToLower() + @"\Instruments"))
            {
                Directory.Delete(@".\Config\" + UsrName.Text.ToLower() + @"\Instruments", true);
            }

            if (_isAdmin)
            {
                SetCheckingRolesMessage();

                // THIS IS A REDUNDANT CHECK RUNNING THE LOGGING I WANT TO SPEED UP LOGON IF THE USER IS CERTAINLY ALLOWED TO GO ONWARDS
                // THIS IS JUST A FAILSAFE SO THAT USER WONT BE REJECTED IF THIS FALLS OVER FOR SOME REASON
                System.Threading.ThreadPool.QueueUserWorkItem(LogUserCredentials, credentials);
            }
            else
            {
                DoLoading(credentials);
            }
        }

        private bool DoPreLoading()
        {
            // Non-administrators have no bound items, so the combo gets a single "Production"
            // entry to read from.
            if (L2InstanceSelection.Items.Count == 0)
            {
                L2InstanceSelection.Items.Add("Production");
                L2InstanceSelection.SelectedIndex = 0;
            }

            // An auto-logon environment wins over the combo. A case-sensitive "Default" is treated
            // as "Production" for the instrument database and UserManager.
            var env = string.IsNullOrEmpty(_autoLogonEnv) ? L2InstanceSelection.Text : _autoLogonEnv;
            env = string.Compare(env, "Default") == 0 ? "Production" : env;

            InstrumentDatabase.Instance.Environment = env;
            UserManager.Environment = env;

            if (string.Compare(env, "Pre-Production") == 0)
            {
                if (IsPreProdFileNotFound())
                    return false;
            }

            //DO INSTRUMENTS DOWNLOAD IN ANOTHER THREAD (as long as we are using POST method)
            System.Threading.ThreadPool.UnsafeQueueUserWorkItem((unused) => InstrumentDatabase.Instance.LoadAll(), null);

            return true;
        }

        private bool IsPreProdFileNotFound()
        {
            if (!File.Exists(BrowserControlPreProd))
            {
                MessageBox.Show(BrowserPreProdNotFound, "L2 Logon", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fallback used when the REST login returned nothing. The key and user name are copied
        /// only when the service answered; otherwise _vo is null and they keep their earlier
        /// values.
        /// </summary>
        private void PerformWebServiceLogin(string userName, string password)
        {
            Logger.LogCritical("Performing Failover login with Web authentication service");
            _vo = GetWebKey(userName.ToUpper(), password.ToUpper());
            if (_vo != null)
            {
                _kek = _vo.Kek;
                _l2Username = _vo.L2UserName;
            }
        }

        /// <summary>
        /// When called from LogUserCredentials on a pool thread, it reposts itself to the UI thread
        /// because it shows boxes and reads controls. It tries REST first and uses the web service
        /// only when REST gave no response.
        /// </summary>
        private void DoLoading(object credentials)
        {
            bool isValid = false;
            Object voData = null;
            // probably not necessary but just in case
            if (base.InvokeRequired)
                BeginInvoke(new Action<object>(DoLoading), new object[] { credentials });
            else
            {
                UserCredentials userCredentials = credentials as UserCredentials;
                if (userCredentials == null)
                    return;

                _loginResponse = PerformRestLogin(userCredentials.UserName, userCredentials.Password);

                if (_loginResponse == null)
                {
                    // The web-service path never uses two-factor authentication, so the flag is
                    // cleared before it runs.
                    UserManager.IsTwoFactorAuthentication = false;
                    PerformWebServiceLogin(userCredentials.UserName.ToUpper(), userCredentials.Password.ToUpper());

                    if (_vo != null)
                    {
                        voData = _vo;
                        isValid = true;
                    }
                }
                else
                {
                    UserManager.IsTwoFactorAuthentication = _loginResponse.twoFactorAuthenticationClient;
                    UserManager.ClientsIPAddress = _loginResponse.ipAddress;

                    // A REST response counts as valid only with no global errors and an
                    // authentication status that is either empty or exactly "AUTHENTICATED".
                    if (_loginResponse.globalErrors == null ||
                        (_loginResponse.globalErrors != null && _loginResponse.globalErrors.Count <= 0))
                    {
                        if (string.IsNullOrEmpty(_loginResponse.authenticationStatus) ||
                            (!string.IsNullOrEmpty(_loginResponse.authenticationStatus) &&
                             _loginResponse.authenticationStatus == "AUTHENTICATED"))
                        {
                            isValid = true;
                            voData = _loginResponse;
                            _kek = _loginResponse.kek;
                            _l2Username = _loginResponse.L2UserName;
                        }
                    }
                }

                // Even a valid login is rejected when the key or user name is empty. Each missing
                // item gets its own box, so both can appear.
                if (voData != null && isValid)
                {
                    if (string.IsNullOrEmpty(_kek))
                    {
                        isValid = false;
                        MessageBox.Show(this, "You are not setup with a valid L2 account, please contact the helpdesk (Ref: NOKEK)",
                                        LOGON_ERROR,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                    }

                    if (string.IsNullOrEmpty(_l2Username))
                    {
                        isValid = false;
                        MessageBox.Show(this, "You are not setup with a valid L2 account, please contact the helpdesk (Ref: NOUSER)",
                                        LOGON_ERROR,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                    }
                }

                if (isValid)
                {
                    // The details of whichever response object was accepted, REST or web service,
                    // are stored as a FIX message.
                    LogonInfo.Instance.WebServiceInfo = GenerateMessage(voData);                    
                    // Demo is chosen when the L2 user name contains "DEMO-" (case-sensitive) or
                    // the box is ticked. Administrators get the auto-logon environment or the
                    // combo's file, and everyone else gets Default. _autoLogonEnv must be a key of
                    // _connectionFiles.
                    var configFile = _connectionFiles["Default"];
                    
                    if (_l2Username.Contains("DEMO-") || chkDemo.Checked)
                    {
                        configFile = _connectionFiles["Demo"];
                    }
                    else
                    {
                        if (_isAdmin)
                        {
                            if (_doAutoLogin)
                            {
                                configFile = _connectionFiles[_autoLogonEnv];
                            }
                            else
                            {
                                // For administrators choosing by hand, SelectedValue is the bound
                                // dictionary value, which is the file name and not the display
                                // key.
                                configFile = L2InstanceSelection.SelectedValue.ToString();
                            }
                        }
                    }

                    string error;
                    // A configuration that cannot be parsed shows the parser's error and returns
                    // the form to details entry.
                    if (!L2ConnectionDetails.ParseConfigFile(configFile, ref _connections, out error))
                    {
                        MessageBox.Show(this, error, LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        EnterDetailsMode();
                        return;
                    }

                    // The connection result arrives later through
                    // Instance_ConnectionAttemptSucceeded or InstanceConnectionAttemptFailed.
                    _connectionBeingAttempted = ConnectionToTryFirst(_connections.ConnectionList, RestAPI.Instance.IsInternalUser);
                    SecomConnection.Instance.Connect(_l2Username, _kek, _connectionBeingAttempted.URL, _connectionBeingAttempted.Port.Value, _connections.Reconnect.Timeout.Value);
                }
                else
                {
                    EnterDetailsMode();
                }
            }
        }

        /// <summary>
        /// With one entry, that entry is returned. Otherwise internal users get the first
        /// internal-priority entry and others the first non-internal one, and the first entry is
        /// the fallback. For example, with [A internal, B] an external user gets B. An empty list
        /// throws at the index.
        /// </summary>
        public static Connection ConnectionToTryFirst(List<Connection> connections, bool isInternalUser)
        {
            if (connections.Count > 1)
            {
                Connection con;
                if (isInternalUser)
                {
                    con = connections.Find(x => !string.IsNullOrEmpty(x.Priority) && x.Priority.Equals(Connection.PRIORITY_INTERNAL, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    con = connections.Find(x => string.IsNullOrEmpty(x.Priority) || !x.Priority.Equals(Connection.PRIORITY_INTERNAL, StringComparison.OrdinalIgnoreCase));
                }

                if(con != null) 
                    return con;
            }

            return connections[0];
        }

        /// <summary>
        /// Resets the REST client and tries a login with the internal override off. If that fails
        /// and the user is internal, it re-initialises the session and tries once more with the
        /// override on. Any exception is logged and returns null.
        /// </summary>
        private LoginResponse PerformRestLogin(string userName, string password)
        {
            try
            {
                var restApi = RestAPI.Instance;
                var session = MainSessionView.Instance;

                //firstly try LDAP authentication on internal environment (if user is internal)
                //if the login fails, use normal dealing REST to login
                restApi.OverrideInternalLogin(false);
                restApi.Reset();
                
                session.InitialiseSession(restApi, new SessionStateModel(GetEnvironment(userName, restApi)));
                var loginResponse = session.DoLogin(new Login(userName, password));

                // Any error reported by ProcessRestLoginError, including a missing key or user
                // name, turns the response into null for the caller.
                var isRestLoginError = ProcessRestLoginError(loginResponse);
                if (isRestLoginError)
                {
                    loginResponse = null;
                }

                if (isRestLoginError && restApi.IsInternalUser)
                {
                    Logger.LogError("LDAP authentication error. Now trying to login with Dealing REST");

                    restApi.OverrideInternalLogin(true);
                    session.InitialiseSession(restApi, new SessionStateModel(GetEnvironment(userName, restApi)));
                    loginResponse = session.DoLogin(new Login(userName, password));

                    isRestLoginError = ProcessRestLoginError(loginResponse);
                    if (isRestLoginError)
                    {
                        loginResponse = null;
                    }
                }
                return loginResponse;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Logger.LogError("Error performing Dealing REST login: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Chooses the REST environment by the same rules as GetWebKey. A "DEMO-" name matches
        /// ignoring case. A name missing from Environments throws, and PerformRestLogin catches
        /// that.
        /// </summary>
        private L2.Business.Rest.Session.Environment GetEnvironment(string userName, RestAPI restApi)
        {
            L2.Business.Rest.Session.Environment env;
            if (userName.ToUpper().Contains("DEMO-"))
            {
                env = restApi.Environments["Demo"];
            }
            else
            {
                if (_isAdmin)
                {
                    if (_doAutoLogin && !string.IsNullOrEmpty(_autoLogonEnv))
                    {
                        env = restApi.Environments[_autoLogonAuthentication];
                    }
                    else
                    {
                        env = restApi.Environments[URLSelection.Text];
                    }
                }
                else
                {
                    env = restApi.Environments["Production"];
                }
            }
            return env;
        }

        /// <summary>
        /// Reports an error for a null response, for a message from the session (also shown in a
        /// crimson pop-up) and, silently, for a response without a key or L2 user name.
        /// </summary>
        private bool ProcessRestLoginError(LoginResponse response)
        {
            bool isError = false;

            if (response != null)
            {
                var errorMssg = MainSessionView.Instance.ProcessRestLoginError(response);

                if (!string.IsNullOrEmpty(errorMssg))
                {
                    isError = true;
                    Logger.LogError("Rest login Error - " + errorMssg);
                    PopupPanelHelper.ShowPopupPanel(this, errorMssg, Color.Crimson, new DealingRest.Controls.ExceptionFrm());
                }
                else if (string.IsNullOrEmpty(response.kek) || string.IsNullOrEmpty(response.L2UserName))
                {
                    isError = true;
                }
            }
            else
            {
                isError = true;
            }
            return isError;
        }

        /// <summary>
        /// Goes straight to DoLoading, so DoPreLoading, LoadingMode and the administrator role
        /// search do not run.
        /// </summary>
        public void AutoLogin(string userName, string password)
        {
            UsrName.Text = userName;
            Password.Text = password;
            DoLoading(new UserCredentials(UsrName.Text, Password.Text));
        }

        /// <summary>
        /// Re-enables every input and returns to the entry prompt. TopMost brings the window to the
        /// front for correcting the details.
        /// </summary>
        private void EnterDetailsMode()
        {
            UseWaitCursor = false;
            UsrName.Enabled = Password.Enabled = URLSelection.Enabled = L2InstanceSelection.Enabled = Login.Enabled = Logout.Enabled = true;

            pictureProgress.Visible = false;
            pictureProgress.Enabled = false;
            pictureDiagnostics.Visible = true;

            labelStatus.Text = Resources.ENTER_DETAILS_LABEL;
            TopMost = true;
        }

        private void LoadingMode()
        {
            UseWaitCursor = true;
            UsrName.Enabled = Password.Enabled = URLSelection.Enabled = L2InstanceSelection.Enabled = Login.Enabled = Logout.Enabled = false;
            
            pictureProgress.Enabled = true;
            pictureProgress.Visible = true;
            pictureDiagnostics.Visible = false;
            
            labelStatus.Text = Resources.LOADING_LABEL;
            TopMost = false;
        }

        /// <summary>
        /// May be called from InitComplete on any thread, so it reposts itself to the UI thread
        /// before touching controls.
        /// </summary>
        private void LoggedInMode()
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)LoggedInMode);
                return;
            }

            UseWaitCursor = true;
            UsrName.Enabled = Password.Enabled = URLSelection.Enabled = L2InstanceSelection.Enabled = Login.Enabled = Logout.Enabled = false;
            pictureProgress.Enabled = false;
            pictureProgress.Visible = false;
            pictureDiagnostics.Visible = false;
            TopMost = false;
        }

        /// <summary>
        /// Event handler for Authentication via Web Service SSL Certificate
        /// </summary>
        private bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Picks the SOAP endpoint by the same demo, administrator and auto-logon rules as the REST
        /// environment, using the system proxy with default credentials and a 15 s timeout. Every
        /// handled failure shows a box and returns null, which the caller reads as a failed login.
        /// </summary>
        private WebSvc.AuthenticatedL2Client GetWebKey(string strUserName, string strPassword)
        {
            try
            {
                // ServicePointManager's callback is process-wide, so it also applies to other
                // HTTPS requests this process makes.
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                WebSvc.AuthenticationService service = new WebSvc.AuthenticationService();

                string originalWebServiceURL = service.Url;
                if (strUserName.ToUpper().Contains("DEMO-"))
                {
                    service.Url = _authenticationUrls["Demo"];
                }
                else
                {
                    if (_isAdmin)
                    {
                        if (_doAutoLogin && !string.IsNullOrEmpty(_autoLogonEnv))
                        {
                            service.Url = _authenticationUrls[_autoLogonAuthentication];
                        }
                        else
                        {
                            // Administrators choosing by hand use the combo's bound value, which
                            // is the URL itself.
                            service.Url = URLSelection.SelectedValue.ToString();
                        }
                    }
                    else
                    {
                        service.Url = _authenticationUrls["Production"];
                    }
                }

                var proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultCredentials;

                service.Proxy = proxy;
                service.Timeout = 15000;

                return service.authenticateGetKey(strUserName, strPassword);
            }
            catch (FileNotFoundException e)
            {
                UseWaitCursor = false;
                Console.WriteLine(e.Message);
                MessageBox.Show(this, "Authentication Server Not Found", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (WebException e)
            {
                UseWaitCursor = false;
                Console.WriteLine(e.Message);
                MessageBox.Show(this, e.Message, LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (System.InvalidOperationException)
            {
                UseWaitCursor = false;
                MessageBox.Show(this, "The Authentication Server Returned An Error - Check Your Username & Password.", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (SoapException e)
            {
                // The server's ErrorCode element inside the SOAP fault detail picks the message; a
                // fault without detail children shows the exception's own text.
                XmlNode detail = e.Detail;

                if (detail != null && detail.HasChildNodes)
                {
                    UseWaitCursor = false;
                    XmlNode ErrorCode = detail.SelectSingleNode("ErrorCode");

                    if (null != ErrorCode)
                    {
                        switch (ErrorCode.InnerText)
                        {
                            case ("UNSPECIFIED"):
                                MessageBox.Show(this, "An unknown exception has occured on the authentication server\nPlease contact you account administrator for assistance", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;

                            case ("INVALID_PASSWORD"):
                                MessageBox.Show(this, "Invalid Password", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;

                            case ("MAXIMUM_ATTEMPTS"):
                                MessageBox.Show(this, "Maximum Attempts Exceeded", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;

                            case ("INVALID_USER"):
                                MessageBox.Show(this, "Invalid User Name", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;

                            case ("SUSPENDED"):
                                MessageBox.Show(this, "Account Suspended", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;

                            case ("ALIAS_IN_USE"):
                                MessageBox.Show(this, "Alias in use", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;

                            default:
                                MessageBox.Show(this, "Unknown Web Service Exception\nPlease contact you account administrator for assistance", LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, e.Message, LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    UseWaitCursor = false;
                    MessageBox.Show(this, e.Message, LOGON_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                Console.WriteLine(e.Message);
            }

            return null;
        }
        #endregion

        private void LogoutClick(object sender, EventArgs e)
        {
            Close();
        }

        private void Form1Shown(object sender, EventArgs e)
        {
            // EnableDemoLogin depends on _isAdmin, which OnLoad has set. Shown fires after OnLoad
            // and Go have run.
            FormClosing += Form1FormClosing;

            EnableDemoLogin();
        }

        /// <summary>
        /// Assigning Text to a drop-down list selects the matching item, so an unmatched name
        /// leaves the selection unchanged.
        /// </summary>
        private void SetEnvironmentAndAuthentication()
        {
            if (!string.IsNullOrEmpty(_autoLogonEnv))
            {
                L2InstanceSelection.Text = _autoLogonEnv;
            }

            if (!string.IsNullOrEmpty(_autoLogonAuthentication))
            {
                URLSelection.Text = _autoLogonAuthentication;
            }
        }

        private void EnableDemoLogin()
        {
            // Only administrators can see and use the demo check box.
            chkDemo.Visible = _isAdmin ? true : false;
        }

        /// <summary>
        /// Applies the same test as LoadRegistrySettings: the Administrator value must be exactly
        /// "Y", and a missing key or value means false.
        /// </summary>
        private bool DoWeHaveAdminYes()
        {
            RegistryKey igKey = Registry.CurrentUser.OpenSubKey("IG");
            if (igKey == null)
            {
                return false;
            }

            object administrator = igKey.GetValue("Administrator", "");

            if (administrator == null)
            {
                return false;
            }

            if (administrator.ToString() == @"Y")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Environment names are fixed in code. The registry only decides administrator mode, which
        /// binds both dictionaries to the combos with the key displayed and the value selected.
        /// </summary>
        private void LoadRegistrySettings()
        {
            _authenticationUrls = new Dictionary<string, string>();
            _authenticationUrls.Add("Production", "https://www.logon-service.example/enterprise/webservices9/AuthenticationService");
            _authenticationUrls.Add("Pre-Production", "https://web.logon-service.example/enterprise/webservices9/AuthenticationService");
            _authenticationUrls.Add("Test", "http://net.logon-service.example/enterprise/webservices9/AuthenticationService");
            _authenticationUrls.Add("Demo", "https://demo.logon-service.example/enterprise/webservices9/AuthenticationService");

            _connectionFiles = new Dictionary<string, string>();
            _connectionFiles.Add("Default", "Connection.xml");
            _connectionFiles.Add("Production", "Connection.xml");
            _connectionFiles.Add("Pre-Production", "Connection_Preprod.xml");
            _connectionFiles.Add("Test", "Connection_Test.xml");
            _connectionFiles.Add("Demo", "Connection_Demo.xml");

            RegistryKey igKey = Registry.CurrentUser.OpenSubKey("IG");
            if (igKey == null)
            {
                AdminPanel.Visible = false;
            }
            else
            {

                object administrator = igKey.GetValue("Administrator", "");

                if (administrator == null)
                {
                    AdminPanel.Visible = false;
                }
                else
                {
                    if (@"Y" == administrator.ToString())
                    {
                        _isAdmin = true;
                        AdminPanel.Visible = true;
                        BindingSource authenticationSource = new BindingSource();
                        authenticationSource.DataSource = _authenticationUrls;
                        URLSelection.DataSource = authenticationSource;
                        URLSelection.DisplayMember = "Key";
                        URLSelection.ValueMember = "Value";

                        BindingSource connectionFileSource = new BindingSource();
                        connectionFileSource.DataSource = _connectionFiles;
                        L2InstanceSelection.DataSource = connectionFileSource;
                        L2InstanceSelection.DisplayMember = "Key";
                        L2InstanceSelection.ValueMember = "Value";
                    }
                    else
                    {
                        AdminPanel.Visible = false;
                    }
                }
            }
        }

        private void PasswordTextChanged(object sender, EventArgs e)
        {
            // Login is enabled only when both boxes have text.
            Login.Enabled = (Password.Text != string.Empty && UsrName.Text != string.Empty) ? true : false;
        }

        private void UsrNameTextChanged(object sender, EventArgs e)
        {
            // The password box stays disabled until a user name is typed, and clearing the name
            // also clears the password.
            Password.Enabled = (UsrName.Text != string.Empty) ? true : false;
            if (!Password.Enabled) Password.Text = string.Empty;

            CheckChkDemoState();
        }

        /// <summary>
        /// Starts Troubleshooter.exe from the folder that holds this assembly.
        /// </summary>
        private void PictureDiagnosticsClick(object sender, EventArgs e)
        {
            String assemblyFilePath = typeof(LogonForm).Assembly.Location;
            assemblyFilePath = Path.Combine(Path.GetDirectoryName(assemblyFilePath), "Troubleshooter.exe");

            Process.Start(assemblyFilePath);
        }

        private void PictureSecurityClick(object sender, EventArgs e)
        {
            UserDiagnosticsForm userDiagnosticsForm = new UserDiagnosticsForm();
            userDiagnosticsForm.Show(UsrName.Text);
        }

        /// <summary>
        /// Ticking the box rewrites the user name, which fires UsrNameTextChanged and
        /// CheckChkDemoState. By then the box and prefix already agree, so the handlers do not keep
        /// calling each other.
        /// </summary>
        private void ChkDemoCheckedChanged(object sender, EventArgs e)
        {
            SetDemoL2Instance();
        }

        private void SetDemoL2Instance()
        {
            L2InstanceSelection.SelectedIndex = GetComboSelectedIndex(L2InstanceSelection, "Default");
            URLSelection.SelectedIndex = GetComboSelectedIndex(URLSelection, "Production");
            UsrName.Text = SetTextBoxPrefix(DemoUsernamePrefix, UsrName.Text);
        }

        /// <summary>
        /// FindString does a case-insensitive prefix match and returns -1 when nothing matches,
        /// which leaves the combo with no selection.
        /// </summary>
        private int GetComboSelectedIndex(ComboBox comboBox, string defaultValue)
        {
            return chkDemo.Checked ? comboBox.FindString("Demo") : comboBox.FindString(defaultValue);
        }

        /// <summary>
        /// When ticked, "abc" becomes "demo-abc". When unticked, "demo-abc" becomes "abc". Text
        /// already in the right form is returned unchanged.
        /// </summary>
        private string SetTextBoxPrefix(string prefixValue, string textboxValue)
        {
            string retVal;
            if (chkDemo.Checked && !textboxValue.StartsWith(DemoUsernamePrefix))
            {
                retVal = prefixValue + textboxValue;
            }
            else if (!chkDemo.Checked && !string.IsNullOrEmpty(textboxValue)
                && textboxValue.StartsWith(DemoUsernamePrefix))
            {
                retVal = (textboxValue.Substring(prefixValue.Length));
            }
            else
                retVal = textboxValue;

            return retVal;
        }

        /// <summary>
        /// Keeps the box in step with what is typed: a user name starting with the lower-case
        /// "demo-" ticks it, and removing the prefix unticks it.
        /// </summary>
        private void CheckChkDemoState()
        {
            if (UsrName.Text.StartsWith(DemoUsernamePrefix) && !chkDemo.Checked)
            {
                chkDemo.Checked = true;
            }

            if (!UsrName.Text.StartsWith(DemoUsernamePrefix) && chkDemo.Checked)
            {
                chkDemo.Checked = false;
            }
        }

        /// <summary>
        /// Enter triggers whichever of Login or Logout is both visible and enabled, checking Login
        /// first.
        /// </summary>
        private void ControlsKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                if (Login.Enabled && Login.Visible)
                    LoginClick(sender, e);
                else if (Logout.Enabled && Logout.Visible)
                    LogoutClick(sender, e);
            }
        }

        /// <summary>
        /// Text carries an XML document with a Doc root and one element per readable public
        /// property of the response, for example &lt;Doc&gt;&lt;kek&gt;…&lt;/kek&gt;…&lt;/Doc&gt;.
        /// A null response gives an empty Text.
        /// </summary>
        private string GenerateMessage(object response)
        {
            FixMessage message = new FixMessage();
            message.Set(FixTag.MsgType, LogonDetailsRequest);

            if (response != null)
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl;
                xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlNode rootNode = xmlDoc.CreateElement("Doc");
                xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);
                xmlDoc.AppendChild(rootNode);

                XmlElement docElement = xmlDoc.DocumentElement;

                ListProperties(response, xmlDoc, ref docElement);

                message.Set(FixTag.Text, xmlDoc.InnerXml);
            }
            else
            {
                message.Set(FixTag.Text, "");
            }

            return message.ToString();
        }
        
        /// <summary>
        /// Only properties of type L2User are expanded into nested elements; other values are
        /// written with ToString(). A null value still adds an empty element.
        /// </summary>
        private void ListProperties(object objectToInspect, XmlDocument doc, ref XmlElement Parent)
        {
            Type type = objectToInspect.GetType();
            PropertyInfo[] properties = type.GetProperties();

            foreach (var property in properties)
            {
                if (property.CanRead)
                {
                    XmlElement child = doc.CreateElement(property.Name);

                    object value = property.GetValue(objectToInspect, null);
                    if (value != null)
                    {
                        // is it a VO object again
                        if (property.PropertyType == typeof(L2User))
                        {
                            ListProperties(value, doc, ref child);
                        }
                        else
                        {
                            child.AppendChild(doc.CreateTextNode(value.ToString()));
                        }
                    }

                    Parent.AppendChild(child);
                }
            }
        }

        /// <summary>
        /// With two-factor authentication, the password is not kept and auto-login is off, so Go
        /// puts the cursor in the password box instead.
        /// </summary>
        public void SetLogonDetails(string userName, string password, string autoLogonEnv, string autoLogonAuthentication, bool isTwoFactorAuthentication)
        {
            UsrName.Text = userName;
            Password.Text = isTwoFactorAuthentication ? string.Empty : password;
            _autoLogonEnv = autoLogonEnv;
            _autoLogonAuthentication = autoLogonAuthentication;
            _isTwoFactorAuthentication = isTwoFactorAuthentication;
            _doAutoLogin = !isTwoFactorAuthentication;
        }

        /// <summary>
        /// Starts the 500 ms timer that keeps replacing this text with the exchange download count
        /// until ShowLoadingUserSettingsMessage stops it.
        /// </summary>
        public void ShowInstrumentDBUpdateMessage()
        {
            _exchangeDownloadTimer.Start();
            labelStatus.Text = "Please wait. Updating Instruments.";
        }

        public void ShowLoadingUserSettingsMessage()
        {
            _exchangeDownloadTimer.Stop();
            labelStatus.Text = "Loading user settings.";
        }

        public void SetCheckingRolesMessage()
        {
            labelStatus.Text = "Checking user roles.";
        }

        /// <summary>
        /// Runs on a pool thread. An exception from binding or the search is logged, and the finally
        /// block unbinds, unhooks the events and calls DoLoading.
        /// </summary>
        private void LogUserCredentials(object credentials)
        {
            var userDetails = credentials as UserCredentials;

            if (userDetails == null)
                return;

            try
            {
                Logger.LogInfo("Searching for user " + userDetails.UserName + " roles");

                // Handlers are hooked before Bind so that status and group results from the search
                // are logged. The finally block calls DoLoading even when the search fails.
                _catalog.DirectoryGroupFoundEvent += DirectoryGroupFoundEvent;
                _catalog.DirectoryStatusEvent += DirectoryStatusEvent;

                _catalog.Bind();
                _catalog.FindGroupsForUser(userDetails.UserName);
            }
            catch (Exception ex)
            {
                Logger.LogError("Problem checking user " + userDetails.UserName + " roles", ex);
            }
            finally
            {
                _catalog.Unbind();

                _catalog.DirectoryGroupFoundEvent -= DirectoryGroupFoundEvent;
                _catalog.DirectoryStatusEvent -= DirectoryStatusEvent;

                Logger.LogInfo("Search complete for user " + userDetails.UserName + " roles");
                DoLoading(credentials);
            }
        }

        private void DirectoryStatusEvent(object sender, String results)
        {
            Logger.LogInfo(results);
        }

        /// <summary>
        /// Only logs matches; the logon goes ahead whatever groups are found.
        /// </summary>
        private void DirectoryGroupFoundEvent(object sender, String groupName)
        {
            if (_groupMapper.IsL2UserGroup(groupName))
                Logger.LogInfo("Found L2 Role : " + groupName);

            if (_groupMapper.IsL2User(groupName))
                Logger.LogInfo("User is a valid LDAP user with role : " + groupName);
        }

        /// <summary>
        /// Should be set before the connection succeeds, because the logon message and the
        /// sub-account request read it.
        /// </summary>
        public string PatchVersion
        {
            get { return _patchVersionNum; }
            set{_patchVersionNum = value;}
        }

        #region ILogonFormTestAccess

        TextBox ILogonFormTestAccess.UsrName
        {
            get { return UsrName; }
        }

        TextBox ILogonFormTestAccess.Password
        {
            get { return Password; }
        }

        GraphicsButton ILogonFormTestAccess.LoginButton
        {
            get { return Login; }
        }

        ComboBox ILogonFormTestAccess.L2InstanceSelection
        {
            get { return L2InstanceSelection; }
        }

        ComboBox ILogonFormTestAccess.URLSelection
        {
            get { return URLSelection; }
        }

        LogonForm ILogonFormTestAccess.ThisForm
        {
            get { return this; }
        }

        #endregion

        #region Designer

        /// <summary>
        /// Disposes only the container-owned components; the remaining controls are disposed by the
        /// base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Login and Logout share one position, and the mode methods switch which one is visible.
        /// Password and Login start disabled, and the admin panel, demo warning and patcher
        /// controls start hidden.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LogonForm));
            UsrName = new TextBox();
            Password = new TextBox();
            L2NotifyIcon = new NotifyIcon(components);
            contextMenuStrip1 = new ContextMenuStrip(components);
            Restore1 = new ToolStripMenuItem();
            CloseApp = new ToolStripMenuItem();
            label1 = new Label();
            label2 = new Label();
            URLSelection = new ComboBox();
            Authentication_Label = new Label();
            AdminPanel = new Panel();
            L2Instance_Label = new Label();
            L2InstanceSelection = new ComboBox();
            pictureUserDiag = new PictureBox();
            pictureProgress = new PictureBox();
            labelStatus = new Label();
            pictureDiagnostics = new PictureBox();
            toolTip1 = new ToolTip(components);
            Login = new GraphicsButton();
            Logout = new GraphicsButton();
            pictureL2Logo = new PictureBox();
            chkDemo = new CheckBox();
            patcherCombo1 = new PatcherCombo();
            label3 = new Label();
            labelMIFIDIIWarning = new Label();
            contextMenuStrip1.SuspendLayout();
            AdminPanel.SuspendLayout();
            ((ISupportInitialize)pictureUserDiag).BeginInit();
            ((ISupportInitialize)pictureProgress).BeginInit();
            ((ISupportInitialize)pictureDiagnostics).BeginInit();
            ((ISupportInitialize)pictureL2Logo).BeginInit();
            SuspendLayout();
            // 
            // UsrName
            // 
            UsrName.Anchor = AnchorStyles.Bottom;
            UsrName.Location = new Point(117, 211);
            UsrName.Name = "UsrName";
            UsrName.Size = new Size(158, 23);
            UsrName.TabIndex = 2;
            UsrName.TextChanged += UsrNameTextChanged;
            UsrName.KeyDown += ControlsKeyDown;
            // 
            // Password
            // 
            Password.Anchor = AnchorStyles.Bottom;
            Password.Enabled = false;
            Password.Location = new Point(117, 255);
            Password.Name = "Password";
            Password.PasswordChar = '●';
            Password.Size = new Size(158, 23);
            Password.TabIndex = 4;
            Password.TextChanged += PasswordTextChanged;
            Password.KeyDown += ControlsKeyDown;
            // 
            // L2NotifyIcon
            // 
            L2NotifyIcon.ContextMenuStrip = contextMenuStrip1;
            L2NotifyIcon.Text = "L2 Dealer";
            L2NotifyIcon.Visible = true;
            L2NotifyIcon.DoubleClick += NotifyIcon1DoubleClick;
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.ImageScalingSize = new Size(20, 20);
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { Restore1, CloseApp });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(196, 52);
            contextMenuStrip1.Opening += ContextMenuStrip1Opening;
            // 
            // Restore1
            // 
            Restore1.Enabled = false;
            Restore1.Name = "Restore1";
            Restore1.Size = new Size(195, 24);
            Restore1.Text = "Restore";
            Restore1.Click += RestoreClick;
            // 
            // CloseApp
            // 
            CloseApp.Name = "CloseApp";
            CloseApp.Size = new Size(195, 24);
            CloseApp.Text = "Close Application";
            CloseApp.Click += CloseAppClick;
            // 
            // label1
            // 
            label1.Anchor = AnchorStyles.Bottom;
            label1.BackColor = Color.Transparent;
            label1.Location = new Point(15, 195);
            label1.Name = "label1";
            label1.Size = new Size(361, 14);
            label1.TabIndex = 1;
            label1.Text = "User Name";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label2
            // 
            label2.Anchor = AnchorStyles.Bottom;
            label2.BackColor = Color.Transparent;
            label2.Location = new Point(12, 238);
            label2.Name = "label2";
            label2.Size = new Size(364, 14);
            label2.TabIndex = 3;
            label2.Text = "Password";
            label2.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // URLSelection
            // 
            URLSelection.DropDownStyle = ComboBoxStyle.DropDownList;
            URLSelection.FormattingEnabled = true;
            URLSelection.Location = new Point(188, 18);
            URLSelection.Name = "URLSelection";
            URLSelection.Size = new Size(154, 24);
            URLSelection.TabIndex = 3;
            URLSelection.KeyDown += ControlsKeyDown;
            // 
            // Authentication_Label
            // 
            Authentication_Label.BackColor = Color.Transparent;
            Authentication_Label.ImageAlign = ContentAlignment.TopLeft;
            Authentication_Label.Location = new Point(188, 2);
            Authentication_Label.Name = "Authentication_Label";
            Authentication_Label.Size = new Size(154, 14);
            Authentication_Label.TabIndex = 2;
            Authentication_Label.Text = "Authentication";
            Authentication_Label.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // AdminPanel
            // 
            AdminPanel.Anchor = AnchorStyles.Bottom;
            AdminPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AdminPanel.BackColor = Color.Transparent;
            AdminPanel.Controls.Add(L2Instance_Label);
            AdminPanel.Controls.Add(L2InstanceSelection);
            AdminPanel.Controls.Add(Authentication_Label);
            AdminPanel.Controls.Add(URLSelection);
            AdminPanel.Controls.Add(pictureUserDiag);
            AdminPanel.Location = new Point(12, 289);
            AdminPanel.Name = "AdminPanel";
            AdminPanel.Size = new Size(364, 43);
            AdminPanel.TabIndex = 5;
            AdminPanel.Visible = false;
            // 
            // L2Instance_Label
            // 
            L2Instance_Label.BackColor = Color.Transparent;
            L2Instance_Label.ImageAlign = ContentAlignment.TopLeft;
            L2Instance_Label.Location = new Point(25, 2);
            L2Instance_Label.Name = "L2Instance_Label";
            L2Instance_Label.Size = new Size(154, 14);
            L2Instance_Label.TabIndex = 0;
            L2Instance_Label.Text = "L2 Instance";
            L2Instance_Label.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // L2InstanceSelection
            // 
            L2InstanceSelection.DropDownStyle = ComboBoxStyle.DropDownList;
            L2InstanceSelection.FormattingEnabled = true;
            L2InstanceSelection.Location = new Point(22, 18);
            L2InstanceSelection.Name = "L2InstanceSelection";
            L2InstanceSelection.Size = new Size(154, 24);
            L2InstanceSelection.TabIndex = 1;
            L2InstanceSelection.KeyDown += ControlsKeyDown;
            // 
            // pictureUserDiag
            // 
            pictureUserDiag.BackColor = Color.Transparent;
            pictureUserDiag.Image = Resources.Security;
            pictureUserDiag.Location = new Point(0, 18);
            pictureUserDiag.Name = "pictureUserDiag";
            pictureUserDiag.Size = new Size(16, 16);
            pictureUserDiag.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureUserDiag.TabIndex = 15;
            pictureUserDiag.TabStop = false;
            toolTip1.SetToolTip(pictureUserDiag, "User Authentication Tool");
            pictureUserDiag.Click += PictureSecurityClick;
            // 
            // pictureProgress
            // 
            pictureProgress.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            pictureProgress.BackColor = Color.Transparent;
            pictureProgress.Image = Resources.SplashScreenProgress;
            pictureProgress.Location = new Point(95, 173);
            pictureProgress.Name = "pictureProgress";
            pictureProgress.Size = new Size(198, 8);
            pictureProgress.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureProgress.TabIndex = 9;
            pictureProgress.TabStop = false;
            pictureProgress.Visible = false;
            // 
            // labelStatus
            // 
            labelStatus.BackColor = Color.Transparent;
            labelStatus.Font = new Font("Arial", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            labelStatus.Location = new Point(37, 149);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(317, 14);
            labelStatus.TabIndex = 0;
            labelStatus.Text = "Please enter your login details";
            labelStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pictureDiagnostics
            // 
            pictureDiagnostics.Anchor = AnchorStyles.Bottom;
            pictureDiagnostics.BackColor = Color.Transparent;
            pictureDiagnostics.Image = Resources.Diagnostics;
            pictureDiagnostics.Location = new Point(12, 355);
            pictureDiagnostics.Name = "pictureDiagnostics";
            pictureDiagnostics.Size = new Size(16, 16);
            pictureDiagnostics.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureDiagnostics.TabIndex = 11;
            pictureDiagnostics.TabStop = false;
            toolTip1.SetToolTip(pictureDiagnostics, "Diagnostics Tool");
            pictureDiagnostics.Click += PictureDiagnosticsClick;
            // 
            // Login
            // 
            Login.AllowKeyboard = true;
            Login.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Login.BackColor = Color.Transparent;
            Login.Depressed = (Image)resources.GetObject("Login.Depressed");
            Login.DialogResult = DialogResult.None;
            Login.Disabled = (Image)resources.GetObject("Login.Disabled");
            Login.DrawDropDownArrow = false;
            Login.DrawFocusRectangle = false;
            Login.Enabled = false;
            Login.Highlit = (Image)resources.GetObject("Login.Highlit");
            Login.Icon = null;
            Login.LabelColor = Color.White;
            Login.LabelFont = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            Login.LabelText = "Login";
            Login.Location = new Point(157, 348);
            Login.Margin = new Padding(0);
            Login.MinimumSize = new Size(63, 26);
            Login.Name = "Login";
            Login.Normal = (Image)resources.GetObject("Login.Normal");
            Login.Size = new Size(75, 26);
            Login.TabIndex = 6;
            Login.Click += LoginClick;
            // 
            // Logout
            // 
            Logout.AllowKeyboard = true;
            Logout.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Logout.BackColor = Color.Transparent;
            Logout.Depressed = (Image)resources.GetObject("Logout.Depressed");
            Logout.DialogResult = DialogResult.None;
            Logout.Disabled = (Image)resources.GetObject("Logout.Disabled");
            Logout.DrawDropDownArrow = false;
            Logout.DrawFocusRectangle = false;
            Logout.ForeColor = Color.White;
            Logout.Highlit = (Image)resources.GetObject("Logout.Highlit");
            Logout.Icon = null;
            Logout.LabelColor = Color.White;
            Logout.LabelFont = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            Logout.LabelText = "Logout";
            Logout.Location = new Point(157, 348);
            Logout.MinimumSize = new Size(63, 26);
            Logout.Name = "Logout";
            Logout.Normal = (Image)resources.GetObject("Logout.Normal");
            Logout.Size = new Size(75, 26);
            Logout.TabIndex = 7;
            Logout.Visible = false;
            Logout.Click += LogoutClick;
            // 
            // pictureL2Logo
            // 
            pictureL2Logo.BackColor = Color.Transparent;
            pictureL2Logo.Image = (Image)resources.GetObject("pictureL2Logo.Image");
            pictureL2Logo.Location = new Point(130, 9);
            pictureL2Logo.Name = "pictureL2Logo";
            pictureL2Logo.Size = new Size(132, 127);
            pictureL2Logo.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureL2Logo.TabIndex = 12;
            pictureL2Logo.TabStop = false;
            // 
            // chkDemo
            // 
            chkDemo.Anchor = AnchorStyles.Bottom;
            chkDemo.BackColor = Color.Transparent;
            chkDemo.Location = new Point(290, 211);
            chkDemo.Name = "chkDemo";
            chkDemo.Size = new Size(64, 18);
            chkDemo.TabIndex = 6;
            chkDemo.Text = "Demo";
            chkDemo.UseVisualStyleBackColor = false;
            chkDemo.CheckedChanged += ChkDemoCheckedChanged;
            // 
            // patcherCombo1
            // 
            patcherCombo1.Anchor = AnchorStyles.Bottom;
            patcherCombo1.DropDownStyle = ComboBoxStyle.DropDownList;
            patcherCombo1.FormattingEnabled = true;
            patcherCombo1.Location = new Point(34, 352);
            patcherCombo1.Name = "patcherCombo1";
            patcherCombo1.Size = new Size(320, 24);
            patcherCombo1.TabIndex = 13;
            patcherCombo1.Visible = false;
            // 
            // label3
            // 
            label3.Anchor = AnchorStyles.Bottom;
            label3.BackColor = Color.Transparent;
            label3.Location = new Point(34, 335);
            label3.Name = "label3";
            label3.Size = new Size(320, 14);
            label3.TabIndex = 14;
            label3.Text = "Patcher";
            label3.TextAlign = ContentAlignment.MiddleCenter;
            label3.Visible = false;
            // 
            // labelMIFIDIIWarning
            // 
            labelMIFIDIIWarning.BackColor = Color.Transparent;
            labelMIFIDIIWarning.Font = new Font("Arial", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            labelMIFIDIIWarning.ForeColor = Color.Red;
            labelMIFIDIIWarning.Location = new Point(46, 182);
            labelMIFIDIIWarning.Name = "labelMIFIDIIWarning";
            labelMIFIDIIWarning.Size = new Size(317, 76);
            labelMIFIDIIWarning.TabIndex = 15;
            labelMIFIDIIWarning.Text = "Mifid error";
            labelMIFIDIIWarning.TextAlign = ContentAlignment.MiddleCenter;
            labelMIFIDIIWarning.Visible = false;
            // 
            // LogonForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;
            BackgroundImageLayout = ImageLayout.None;
            ClientSize = new Size(388, 383);
            Controls.Add(labelMIFIDIIWarning);
            Controls.Add(label3);
            Controls.Add(pictureL2Logo);
            Controls.Add(labelStatus);
            Controls.Add(patcherCombo1);
            Controls.Add(Login);
            Controls.Add(pictureProgress);
            Controls.Add(pictureDiagnostics);
            Controls.Add(label1);
            Controls.Add(UsrName);
            Controls.Add(Logout);
            Controls.Add(label2);
            Controls.Add(Password);
            Controls.Add(AdminPanel);
            Controls.Add(chkDemo);
            Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LogonForm";
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "L2 Logon";
            TopMost = true;
            Shown += Form1Shown;
            Resize += Form1Resize;
            contextMenuStrip1.ResumeLayout(false);
            AdminPanel.ResumeLayout(false);
            ((ISupportInitialize)pictureUserDiag).EndInit();
            ((ISupportInitialize)pictureProgress).EndInit();
            ((ISupportInitialize)pictureDiagnostics).EndInit();
            ((ISupportInitialize)pictureL2Logo).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
