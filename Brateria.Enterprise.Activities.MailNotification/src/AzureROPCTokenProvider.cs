using Aspose.Email.Clients;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Web;

namespace Brateria.Enterprise.Activities.MailNotification
{
    /// <summary>
    /// Retrieves the authentication token from AZURE based on Resource Owner Password Credentials flow
    /// </summary>
    public class AzureROPCTokenProvider : ITokenProvider
    {
        // This is the AZURE authentication uri. Use it to authenticate from the AZURE
        private const string UriFormat = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";
        /// <summary>
        /// client_secret goes into the form only when one is configured. Without it, the request is
        /// sent as a public client.
        /// </summary>
        private const string BodyFormatWithSecret = "client_id={0}&scope={1}&username={2}&password={3}&grant_type={4}&client_secret={5}";
        private const string BodyFormatNoSecret = "client_id={0}&scope={1}&username={2}&password={3}&grant_type={4}";
        private const string GrantType = "password";

        private readonly string _scope;
        private OAuthToken _token;
        private readonly string _tenant;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _userName;
        private readonly string _password;

        /// <summary>
        /// One HttpClient is shared by all instances and requests instead of being created per
        /// call.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        // Use of sync object for re-entrance
        private readonly object _tokenSyncObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureROPCTokenProvider" /> class.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <param name="clientId">The client id.</param>
        /// <param name="clientSecret">The client secret.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="scopeAr">The string array of scopes</param>
        public AzureROPCTokenProvider(string tenant, string clientId, string clientSecret, string userName, string password, string[] scopeAr)
        {
            _tenant = tenant;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _userName = userName;
            _password = password;
            // OAuth expects scopes separated by spaces, e.g. ["a","b"] becomes "a b". A null array
            // makes string.Join throw.
            _scope = string.Join(" ", scopeAr);
        }

        #region ITokenProvider Members

        /// <summary>
        /// Returns AZURE  OAuth API based token
        /// </summary>
        /// <param name="ignoreExistingToken">
        /// if set to <c>true</c> [ignore existing token].
        /// </param>
        /// <returns>
        /// Returns valid AZURE OAUthToken
        /// </returns>
        /// <exception cref="Exception">The token request failed: error - error_description</exception>
        public virtual OAuthToken GetAccessToken(bool ignoreExistingToken)
        {
            // The lock covers the check and the whole HTTP round trip, so concurrent callers wait
            // for one request.
            lock (_tokenSyncObj)
            {
                if (_token != null && !_token.Expired && !ignoreExistingToken)
                {
                    return _token;
                }
                // Cleared before the request so that a failed request leaves no token behind. A
                // blank tenant falls back to the "common" endpoint.
                _token = null;

                // AZURE OAuth2 uri. All users within this uri will be authenticated
                var uri = string.Format(UriFormat,
                    string.IsNullOrWhiteSpace(_tenant) ? "common" : _tenant);

                string body;
                if (!string.IsNullOrWhiteSpace(_clientSecret))
                {
                    // Every value is form-encoded, so a password such as "a&b" is sent as "a%26b"
                    // and cannot split into another field. The space in the scope becomes "+".
                    body = string.Format(BodyFormatWithSecret,
                        HttpUtility.UrlEncode(_clientId),
                        HttpUtility.UrlEncode(_scope),
                        HttpUtility.UrlEncode(_userName),
                        HttpUtility.UrlEncode(_password),
                        HttpUtility.UrlEncode(GrantType),
                        HttpUtility.UrlEncode(_clientSecret));
                }
                else
                {
                    body = string.Format(BodyFormatNoSecret,
                        HttpUtility.UrlEncode(_clientId),
                        HttpUtility.UrlEncode(_scope),
                        HttpUtility.UrlEncode(_userName),
                        HttpUtility.UrlEncode(_password),
                        HttpUtility.UrlEncode(GrantType));
                }

                // ASCII is enough because UrlEncode output contains only ASCII; non-ASCII
                // characters are already percent-encoded.
                using var content = new StringContent(body, Encoding.ASCII, "application/x-www-form-urlencoded");

                // Blocks synchronously on the POST while holding the lock.
                using var response = HttpClient.PostAsync(uri, content).GetAwaiter().GetResult();
                // The body is read before the status check because the error details come from it.
                var tokenReply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (!response.IsSuccessStatusCode)
                {
                    dynamic result = JsonConvert.DeserializeObject(tokenReply);
                    // On failure the message is "error - error_description", taken from the
                    // reply's JSON.
                    throw new Exception(result.error.ToString() + " - " + result.error_description.ToString());
                }

                // Deserialize the response content
                var tokenResponse = JsonConvert.DeserializeObject<AzureTokenResponse>(tokenReply) ?? throw new InvalidOperationException("Token response could not be parsed.");

                // Create a new Access token to keep
                _token = new OAuthToken(tokenResponse.access_token, TokenType.Bearer,
                    DateTime.Now.AddSeconds(tokenResponse.expires_in));

                // Expiry is counted from the local clock after the reply arrives, e.g. expires_in
                // 3599 at 10:00:00 gives 10:59:59, a little later than the server's own expiry.
                return _token;
            }
        }

        /// <summary>
        /// Returns oAuth2 API token
        /// </summary>
        /// <returns>
        /// Returns valid API token
        /// </returns>
        /// <exception cref="Exception">The token request failed: error - error_description</exception>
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

    /// <summary>
    /// Property names match the token endpoint's JSON fields, so Newtonsoft maps them without
    /// attributes. A missing expires_in stays 0, so the token expires at the moment it is received.
    /// </summary>
    internal class AzureTokenResponse
    {
        public string token_type { get; set; }
        public string scope { get; set; }
        public int expires_in { get; set; }
        public int ext_expires_in { get; set; }
        public string access_token { get; set; }
    }
}
