/*
 * Passes an account model and its security token, CST and account request parameters straight
 * through to an injected token manager, adding no logic of its own.
 */
using LORROTEC.L2.FrontEnd.DealingRest.TokenManagement;
using L2.Business.Rest.Utils;
using RestSharp;

namespace L2Logon
{
    public class TokenResponseSetter
    {
        private readonly IRestfulTokenManager _tokenManager;
        public TokenResponseSetter(IRestfulTokenManager tokenManager)
        {
            _tokenManager = tokenManager;
        }

        /// <summary>
        /// Arguments reach the manager unchanged and in the same order.
        /// </summary>
        public void SetSecurityTokens(AccountModel accountModel, Parameter xSecurityToken, Parameter cst, Parameter account)
        {
            _tokenManager.SetSecurityTokens(accountModel, xSecurityToken, cst, account);
        }
    }
}
