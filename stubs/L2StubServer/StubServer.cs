// Stand-in for the L2 servers that the logon talks to: the Dealing REST login, the SOAP
// authentication service and the messaging server. Every answer is built from the request and
// users.xml. Usage: L2StubServer.exe [--users FILE] [--http-port 8400] [--secom-port 7000]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using L2.GeneralFunctionLibrary.Fix;

namespace L2StubServer
{
    public class StubServer : IDisposable
    {
        private const string SecurityNs = "java:uk.co.bratevik.enterprise.common.security";
        private const string UserNs = "java:uk.co.bratevik.core.common.user";
        private const string InvalidDetails = "error.security.invalid-details";

        private readonly List<Dictionary<string, string>> _users = new List<Dictionary<string, string>>();
        private readonly Dictionary<string, TcpClient> _links = new Dictionary<string, TcpClient>();
        private readonly Dictionary<string, int> _failedPasswords = new Dictionary<string, int>();
        private readonly HttpListener _http = new HttpListener();
        private readonly TcpListener _secom;
        private int _messageId;

        /// <summary>Every request line the server handled, in order, for hosts that check them.</summary>
        public readonly List<string> Requests = new List<string>();

        public StubServer(string usersFile, int httpPort, int secomPort)
        {
            var doc = new XmlDocument();
            doc.Load(usersFile);
            foreach (XmlElement user in doc.SelectNodes("/Users/User"))
            {
                var attributes = new Dictionary<string, string>();
                foreach (XmlAttribute attribute in user.Attributes)
                    attributes[attribute.Name] = attribute.Value;
                _users.Add(attributes);
            }
            _http.Prefixes.Add("http://*:" + httpPort + "/");
            _secom = new TcpListener(IPAddress.Loopback, secomPort);
        }

        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string> { { "--users", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.xml") }, { "--http-port", "8400" }, { "--secom-port", "7000" } };
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];
            var server = new StubServer(options["--users"], int.Parse(options["--http-port"]), int.Parse(options["--secom-port"]));
            server.Start();
            Console.WriteLine("L2 stub server: HTTP on {0}, messaging on {1}", options["--http-port"], options["--secom-port"]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _http.Start();
            _secom.Start();
            Background(ServeHttp);
            Background(AcceptLinks);
        }

        public void Dispose()
        {
            _http.Close();
            _secom.Stop();
            lock (_links)
            {
                foreach (var link in _links.Values)
                    link.Close();
                _links.Clear();
            }
        }

        private static void Background(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private void Record(string line)
        {
            lock (Requests)
                Requests.Add(line);
            Console.WriteLine(line);
        }

        private Dictionary<string, string> FindUser(Predicate<Dictionary<string, string>> match)
        {
            return _users.Find(match);
        }

        private static string Get(Dictionary<string, string> user, string attribute)
        {
            string value;
            return user.TryGetValue(attribute, out value) ? value : null;
        }

        #region HTTP: REST login, SOAP authentication, messaging controls

        private void ServeHttp()
        {
            while (_http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Answer(context);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("HTTP request failed: " + e.Message);
                    }
                });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var path = request.Url.AbsolutePath;
            Record(request.HttpMethod + " " + path + request.Url.Query);
            int status = 200;
            string contentType = "text/plain", answer = "OK";
            try
            {
                if (path == "/enterprise/webservices9/AuthenticationService")
                {
                    contentType = "text/xml; charset=utf-8";
                    answer = Authenticate(body, out status);
                }
                else if (path.StartsWith("/secom/"))
                {
                    status = CloseLink(request.QueryString["user"], path == "/secom/error" ? request.QueryString["code"] : null) ? 200 : 404;
                }
                else if (path.EndsWith("/session"))
                {
                    contentType = "application/json";
                    answer = RestLogin(body, request.RemoteEndPoint.Address.ToString(), out status);
                }
                else
                {
                    status = 404;
                    answer = "Not found";
                }
            }
            catch (Exception e)
            {
                status = 500;
                answer = e.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string RestLogin(string body, string callerAddress, out int status)
        {
            var json = new JavaScriptSerializer();
            var login = json.Deserialize<Dictionary<string, object>>(body);
            var name = (string)login["identifier"];
            var password = (string)login["password"];
            var ldap = login.ContainsKey("ldap") && (bool)login["ldap"];
            var user = FindUser(u => Get(u, "Name") == name && Get(u, "Rest") != "N");
            var internalUser = user != null && Get(user, "LdapPassword") != null;
            var answer = new Dictionary<string, object> { { "globalErrors", new string[0] }, { "internalUser", internalUser } };
            if (user == null || password != Get(user, internalUser && ldap ? "LdapPassword" : "Password"))
            {
                status = 401;
                answer["globalErrors"] = new[] { InvalidDetails };
                return json.Serialize(answer);
            }
            status = 200;
            answer["kek"] = Get(user, "Kek");
            answer["L2UserName"] = Get(user, "L2UserName");
            answer["authenticationStatus"] = "AUTHENTICATED";
            answer["twoFactorAuthenticationClient"] = Get(user, "TwoFactor") == "Y";
            answer["ipAddress"] = callerAddress;
            return json.Serialize(answer);
        }

        private string Authenticate(string body, out int status)
        {
            var doc = new XmlDocument();
            doc.LoadXml(body);
            var name = doc.SelectSingleNode("//*[local-name()='userName']").InnerText;
            var password = doc.SelectSingleNode("//*[local-name()='password']").InnerText;
            var user = FindUser(u => string.Equals(Get(u, "Name"), name, StringComparison.OrdinalIgnoreCase));
            status = 500;
            if (user == null)
                return Fault("INVALID_USER");
            if (Get(user, "Suspended") == "Y")
                return Fault("SUSPENDED");
            lock (_failedPasswords)
            {
                if (!string.Equals(Get(user, "Password"), password, StringComparison.OrdinalIgnoreCase))
                {
                    int failed;
                    _failedPasswords.TryGetValue(name.ToUpper(), out failed);
                    _failedPasswords[name.ToUpper()] = ++failed;
                    return Fault(failed >= 3 ? "MAXIMUM_ATTEMPTS" : "INVALID_PASSWORD");
                }
                _failedPasswords.Remove(name.ToUpper());
            }
            status = 200;
            var result = new StringBuilder();
            foreach (var field in new[] { "Kek", "AccountId", "Alias", "L2UserName" })
                if (Get(user, field) != null)
                    result.AppendFormat("<{0}>{1}</{0}>", field, SecurityElement.Escape(Get(user, field)));
            result.Append("<L2User>");
            foreach (var field in new[] { "AccountDescription", "CurrencySymbol" })
                if (Get(user, field) != null)
                    result.AppendFormat("<{0} xmlns=\"{1}\">{2}</{0}>", field, UserNs, SecurityElement.Escape(Get(user, field)));
            result.Append("</L2User>");
            return Envelope(string.Format("<authenticateGetKeyResponse xmlns=\"{0}\"><return>{1}</return></authenticateGetKeyResponse>", SecurityNs, result));
        }

        private static string Fault(string errorCode)
        {
            return Envelope("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + errorCode +
                            "</faultstring><detail><ErrorCode>" + errorCode + "</ErrorCode></detail></soap:Fault>");
        }

        private static string Envelope(string content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                   content + "</soap:Body></soap:Envelope>";
        }

        /// <summary>Sends ERR code (when given) to the user's link, then closes it.</summary>
        private bool CloseLink(string l2UserName, string code)
        {
            TcpClient link;
            lock (_links)
            {
                if (l2UserName == null || !_links.TryGetValue(l2UserName, out link))
                    return false;
                _links.Remove(l2UserName);
            }
            if (code != null)
                Write(link, "ERR " + code);
            link.Close();
            return true;
        }

        #endregion

        #region Messaging port

        private void AcceptLinks()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _secom.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Background(() => ServeLink(client));
            }
        }

        private static void Write(TcpClient link, string line)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(line + "\n");
                lock (link)
                    link.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                // The link has gone; its reader ends it.
            }
        }

        private void ServeLink(TcpClient client)
        {
            Dictionary<string, string> user = null;
            try
            {
                var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                var logon = (reader.ReadLine() ?? "").Split(' ');
                Record(string.Join(" ", logon, 0, Math.Min(2, logon.Length)));
                if (logon.Length == 3 && logon[0] == "LOGON")
                    user = FindUser(u => Get(u, "L2UserName") == logon[1] && Get(u, "Kek") == logon[2]);
                if (user == null)
                {
                    Write(client, "REFUSED unknown user or key");
                    return;
                }
                TcpClient older;
                lock (_links)
                {
                    _links.TryGetValue(logon[1], out older);
                    _links[logon[1]] = client;
                }
                if (older != null)
                {
                    Write(older, "ERR 30071");
                    older.Close();
                }
                Write(client, "OK");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var frame = line.Split(new[] { ' ' }, 4);
                    if (frame.Length == 4 && frame[0] == "SEND")
                        OnSend(client, user, frame[1], frame[3]);
                }
            }
            catch (Exception)
            {
                // A closed link ends here.
            }
            finally
            {
                lock (_links)
                    if (user != null && _links.ContainsKey(Get(user, "L2UserName")) && _links[Get(user, "L2UserName")] == client)
                        _links.Remove(Get(user, "L2UserName"));
                client.Close();
            }
        }

        private void OnSend(TcpClient link, Dictionary<string, string> user, string group, string text)
        {
            var message = new FixMessage(text);
            string type;
            message.TryGet(FixTag.MsgType, out type);
            Record("SEND " + group + " " + text.Replace(FixMessage.Soh, '|'));
            var reply = new FixMessage();
            reply.Set(FixTag.MsgType, type == "UUSAR" ? "UUSAD" : type);
            if (type == "A")
            {
                reply.Set(FixTag.Account, Get(user, "L2UserName"));
                var fields = new[]
                {
                    FixTag.ExchangeMappings, FixTag.Text, FixTag.ReservedUse1, FixTag.ReservedUse2, FixTag.NyseEnhancedDataFeed,
                    FixTag.XmlData, FixTag.LastMifidError, FixTag.HFTClients, FixTag.SOHProvisioningEntity, FixTag.PreviewRelease
                };
                var attributes = new[]
                {
                    "ExchangeMappings", "Features", "NextOrderId", "NextQuoteId", "Locale",
                    "ConsolidatedMarkets", "LastMifidError", "HFTClients", "SOHProvisioningEntity", "PreviewRelease"
                };
                for (int i = 0; i < fields.Length; i++)
                    if (Get(user, attributes[i]) != null)
                        reply.Set(fields[i], Get(user, attributes[i]));
            }
            else if (type == "UUSAR")
                reply.Set(FixTag.Text, Get(user, "SubAccounts") ?? "");
            else if (type != "5")
                return;
            Write(link, string.Format("MSG {0} TX {1} USERMANAGER {2}", group, Interlocked.Increment(ref _messageId), reply));
        }

        #endregion
    }
}
