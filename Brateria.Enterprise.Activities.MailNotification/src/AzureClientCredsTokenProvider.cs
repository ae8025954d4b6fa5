using Aspose.Email.Clients;
using Microsoft.Identity.Client;
using System;
using System.Security.Authentication;

namespace Brateria.Enterprise.Activities.MailNotification
{
    /// <summary>
    /// Retrieves the authentication token from AZURE based on Client Credential flow
    /// </summary>
    public class AzureClientCredsTokenProvider : ITokenProvider
    {
        // This is the AZURE authentication uri. Use it to authenticate from the AZURE
        private const string UriFormat = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";

        private OAuthToken _token;
        private readonly string _tenant;
        private readonly string _clientId;
        private readonly string _clientSecret;

        // Use of sync object for re-entrance
        private readonly object _tokenSyncObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureClientCredsTokenProvider" /> class.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <param name="clientId">The client id.</param>
        /// <param name="clientSecret">The client secret.</param>
        public AzureClientCredsTokenProvider(string tenant, string clientId, string clientSecret)
        {
            _tenant = tenant;
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        #region ITokenProvider Members

        /// <summary>
        /// Returns AZURE OAuth API based token from AZURE
        /// </summary>
        /// <param name="ignoreExistingToken">
        /// if set to <c>true</c> [ignore existing token].
        /// </param>
        /// <returns>
        /// Returns OAUthToken from cache or from AZURE.
        /// </returns>
        public virtual OAuthToken GetAccessToken(bool ignoreExistingToken)
        {
            // The cache check, the reset and the fetch share one lock, so concurrent callers wait
            // for a single request instead of each fetching a token.
            lock (_tokenSyncObj)
            {
                if (_token != null && !_token.Expired && !ignoreExistingToken)
                {
                    return _token;
                }
                // The cached token is cleared first, so if acquisition throws, the next call tries
                // again instead of returning the old token.
                _token = null;

                // AZURE OAuth2 uri. All users within this uri will be authenticated
                var uri = string.Format(UriFormat, _tenant);

                // The client application is rebuilt on every refresh, so reuse between calls
                // depends only on _token.
                var clientApp = ConfidentialClientApplicationBuilder.Create(_clientId).WithClientSecret(_clientSecret).WithAuthority(new Uri(uri), true).Build();

                // The client-credentials flow asks for app permissions through a "/.default"
                // scope, here for Exchange Online.
                var ewsScopes = new string[] { "https://outlook.office365.com/.default" }; // Microsoft Exchange Web Services

                AuthenticationResult authenticationResult = null;
                try
                {
                    // This blocks on the async MSAL call while holding the lock.
                    authenticationResult = clientApp.AcquireTokenForClient(ewsScopes).ExecuteAsync().Result;

                    // Expiry is kept in local time, the same as the other providers.
                    _token = new OAuthToken(authenticationResult.AccessToken, TokenType.Bearer, authenticationResult.ExpiresOn.DateTime.ToLocalTime());
                }
                catch (MsalServiceException ex) when (ex.Message.Contains("AADSTS70011"))
                {
                    throw;
                }

                return _token;
            }
        }

        /// <summary>
        /// Returns oAuth2 API token
        /// </summary>
        /// <returns>
        /// Returns valid API token
        /// </returns>
        public OAuthToken GetAccessToken()
        {
            return GetAccessToken(false);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        public virtual void Dispose()
        {
        }

        #endregion ITokenProvider Members
    }
}
