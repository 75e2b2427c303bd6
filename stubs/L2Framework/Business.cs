// Stand-ins for the L2 business library: the user manager, the logon information, the
// initialisation event of the hosting application and the sub-account download.
using System;
using L2.GeneralFunctionLibrary.Fix;
using L2.Messaging;

namespace L2.Business
{
    public static class UserManager
    {
        public const string UserManagerServerName = "USERMANAGER";

        public static string Environment { get; set; }
        public static bool IsTwoFactorAuthentication { get; set; }
        public static string ClientsIPAddress { get; set; }

        public static int OrderID { get; private set; }
        public static int QuoteID { get; private set; }
        public static string OpenOverrideExchanges { get; private set; }
        public static string HFTClients { get; private set; }

        public static void SetOrderID(int id) { OrderID = id; }
        public static void SetQuoteID(int id) { QuoteID = id; }
        public static void SetOpenOverrideExchanges(string exchanges) { OpenOverrideExchanges = exchanges; }
        public static void SetHFTClients(string clients) { HFTClients = clients; }
    }

    public class LogonInfo
    {
        public static readonly LogonInfo Instance = new LogonInfo();

        public string SecomInfo { get; set; }
        public string WebServiceInfo { get; set; }
    }

    public class InitEvent
    {
        public static readonly InitEvent Instance = new InitEvent();

        public event Action InitComplete;

        /// <summary>Called by the hosting application when its own start-up is done.</summary>
        public void RaiseInitComplete()
        {
            var handler = InitComplete;
            if (handler != null)
                handler();
        }
    }

    public class SubAccountRequester
    {
        public const string MessageTypeUusad = "UUSAD";
        public const string L2SubAccountDatedOptionFeatureString = "<Feature>SUBACCOUNTDATEDOPTIONS</Feature>";

        public event EventHandler DownloadCompleteEvent;

        public string[] SubAccounts { get; private set; }

        public void OnMessage(string theMessage, string theGroup, int messageId, string theServer)
        {
            FixMessage message;
            try
            {
                message = new FixMessage(theMessage);
            }
            catch (FormatException)
            {
                return;
            }
            string type, text;
            if (!message.TryGet(FixTag.MsgType, out type) || type != MessageTypeUusad)
                return;
            message.TryGet(FixTag.Text, out text);
            SubAccounts = string.IsNullOrEmpty(text) ? new string[0] : text.Split(',');
            var handler = DownloadCompleteEvent;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    public class SubAccountRequestHandler : IDisposable
    {
        private readonly SubAccountRequester _requester;

        public SubAccountRequestHandler(SubAccountRequester requester)
        {
            _requester = requester;
        }

        public void RequestSubAccounts(string l2UserName, string hostName, string patchVersion, string userText, string requestString)
        {
            SecomConnection.Instance.AddInterest(InterestGroupName.Management, "TX", _requester.OnMessage);
            var message = new FixMessage();
            message.Set(FixTag.MsgType, "UUSAR");
            message.Set(FixTag.Sender, l2UserName);
            message.Set(FixTag.Target, l2UserName);
            message.Set(FixTag.ReservedUse1, patchVersion);
            message.Set(FixTag.ReservedUse2, hostName);
            message.Set(FixTag.Text, userText);
            message.Set(FixTag.XmlData, requestString);
            SecomConnection.Instance.SendMessage(message.ToString(), InterestGroupName.Management, UserManager.UserManagerServerName);
        }

        public void Dispose()
        {
            SecomConnection.Instance.RemoveInterest(InterestGroupName.Management, _requester.OnMessage);
        }
    }
}
