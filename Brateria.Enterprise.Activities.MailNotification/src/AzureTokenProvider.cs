/*
 * Supplies OAuth bearer tokens through the client credential flow for the configured tenant and
 * scopes, and caches the last token. GetAccessToken checks that cache under a lock. It calls
 * GetNewAccessToken only when the cached token is missing or expired, or when the caller asks to
 * ignore it, so concurrent callers on one instance share a single request.
 */
using Aspose.Email.Clients;
using Microsoft.Identity.Client;

namespace Brateria.Enterprise.Activities.MailNotification
{
    /// <summary>
    /// Retrieves the authentication token from AZURE based on Client Credential flow
    /// </summary>
    public class AzureTokenProvider : ITokenProvider
    {

        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _clientSecret;

        private readonly string[] _scopes;

        /// <summary>
        /// Last token handed out; it is read and replaced only inside the lock on _tokenSyncObj.
        /// </summary>
        private OAuthToken _token;
        private readonly object _tokenSyncObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureTokenProvider" /> class.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <param name="clientId">The client id.</param>
        /// <param name="clientSecret">The client secret.</param>
        /// <param name="scopes">the scopes to request from Azure</param>
        public AzureTokenProvider(string tenant, string clientId, string clientSecret, string[] scopes)
        {
            _tenantId = tenant;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _scopes = scopes;
        }


        public virtual OAuthToken GetAccessToken(bool ignoreExistingToken)
        {
            lock (_tokenSyncObj)
            {
                if (_token != null && !_token.Expired && !ignoreExistingToken)
                {
                    return _token;
                }

                // If the request throws, this assignment never happens and the previous _token
                // stays cached.
                _token = GetNewAccessToken();

                return _token;
            }
        }

        public OAuthToken GetAccessToken()
        {
            return GetAccessToken(false);
        }


        private OAuthToken GetNewAccessToken()
        {
            // A new client application is built on every refresh, so _token is the only state kept
            // between calls.
            var oApp = ConfidentialClientApplicationBuilder
                .Create(this._clientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, this._tenantId, true)
                .WithClientSecret(this._clientSecret)
                .Build();

            // Blocking on Result means a failed request surfaces wrapped in an AggregateException.
            var authTask = oApp.AcquireTokenForClient(this._scopes).ExecuteAsync();

            var response = authTask.Result;
            // ExpiresOn is converted to local time for the token's expiry.
            return new OAuthToken(response.AccessToken, TokenType.Bearer, response.ExpiresOn.LocalDateTime);
        }

        public virtual void Dispose()
        {
        }
    }
}
