// Stand-ins for the Dealing REST client of the L2 business library. RestSharp does the HTTP:
// DoLogin posts {"identifier","password","ldap"} to <environment URL>/session and reads the
// JSON answer. Environments come from the DealingRest.<name> application settings.
using System;
using System.Collections.Generic;
using System.Configuration;
using L2.Business.Rest.Comms;
using L2.Business.Rest.Utils;
using RestSharp;

namespace L2.Business.Rest.Session
{
    public class Environment
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class SessionStateModel
    {
        public SessionStateModel(Environment environment)
        {
            Environment = environment;
        }

        public Environment Environment { get; private set; }
    }

    public class Login
    {
        public Login(string identifier, string password)
        {
            Identifier = identifier;
            Password = password;
        }

        public string Identifier { get; private set; }
        public string Password { get; private set; }
    }

    public class LoginResponse
    {
        public string kek { get; set; }
        public string L2UserName { get; set; }
        public string authenticationStatus { get; set; }
        public bool twoFactorAuthenticationClient { get; set; }
        public string ipAddress { get; set; }
        public List<string> globalErrors { get; set; }
        public bool internalUser { get; set; }
    }

    public class MainSessionView
    {
        public const string FIELD_Y = "Y";

        public static readonly MainSessionView Instance = new MainSessionView();

        private RestAPI _restApi;
        private SessionStateModel _session;

        private MainSessionView()
        {
            IsMifid2Compliant = true;
        }

        public bool WasLoginLDAP { get; private set; }
        public bool IsMifid2Compliant { get; set; }

        public void InitialiseSession(RestAPI restApi, SessionStateModel session)
        {
            _restApi = restApi;
            _session = session;
        }

        /// <summary>Returns the answer whatever its status; throws when the server can't be reached.</summary>
        public LoginResponse DoLogin(Login login)
        {
            var ldap = !_restApi.InternalLoginOverridden;
            var request = new RestRequest("session", Method.POST);
            request.AddJsonBody(new Dictionary<string, object> { { "identifier", login.Identifier }, { "password", login.Password }, { "ldap", ldap } });
            var response = new RestClient(_session.Environment.Url).Execute<LoginResponse>(request);
            if (response.ResponseStatus != ResponseStatus.Completed)
                throw new InvalidOperationException("Dealing REST not reachable at " + _session.Environment.Url, response.ErrorException);
            var answer = response.Data ?? new LoginResponse();
            _restApi.IsInternalUser = answer.internalUser;
            WasLoginLDAP = ldap && answer.internalUser && response.IsSuccessful && ProcessRestLoginError(answer) == null;
            return answer;
        }

        public string ProcessRestLoginError(LoginResponse response)
        {
            if (response.globalErrors == null || response.globalErrors.Count == 0)
                return null;
            return string.Join(System.Environment.NewLine, response.globalErrors);
        }
    }
}

namespace L2.Business.Rest.Comms
{
    public class RestAPI
    {
        public static readonly RestAPI Instance = new RestAPI();

        private const string SettingPrefix = "DealingRest.";

        private RestAPI()
        {
            Environments = new Dictionary<string, Session.Environment>();
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                if (key.StartsWith(SettingPrefix))
                {
                    var name = key.Substring(SettingPrefix.Length);
                    Environments[name] = new Session.Environment { Name = name, Url = ConfigurationManager.AppSettings[key] };
                }
            }
        }

        public Dictionary<string, Session.Environment> Environments { get; private set; }
        public bool IsInternalUser { get; internal set; }
        public bool InternalLoginOverridden { get; private set; }

        public void OverrideInternalLogin(bool overrideInternal)
        {
            InternalLoginOverridden = overrideInternal;
        }

        /// <summary>Forgets the last login answer.</summary>
        public void Reset()
        {
            IsInternalUser = false;
        }
    }
}

namespace L2.Business.Rest.Utils
{
    public class AccountModel
    {
        public string AccountId { get; set; }
    }
}

namespace LORROTEC.L2.FrontEnd.DealingRest.TokenManagement
{
    public interface IRestfulTokenManager
    {
        void SetSecurityTokens(AccountModel accountModel, Parameter xSecurityToken, Parameter cst, Parameter account);
    }
}
