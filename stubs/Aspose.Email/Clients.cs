// Stand-in for Aspose.Email: mail client types (OAuth token provider contract, SMTP client). SMTP sending is handed on
// to MailKit's SmtpClient.
using System.Net;

namespace Aspose.Email.Clients
{
    public enum SecurityOptions
    {
        None = 0,
        SSLExplicit = 1,
        SSLImplicit = 2,
        Auto = 3,
        SSLAuto = 4
    }

    public enum TokenType
    {
        AccessToken,
        Bearer
    }

    public class OAuthToken
    {
        public OAuthToken(string token)
            : this(token, TokenType.AccessToken, DateTime.MaxValue)
        {
        }

        public OAuthToken(string token, TokenType tokenType, DateTime expirationDate)
        {
            Token = token;
            TokenType = tokenType;
            ExpirationDate = expirationDate;
        }

        public string Token { get; }
        public TokenType TokenType { get; }
        public DateTime ExpirationDate { get; }
        public bool Expired => DateTime.Now >= ExpirationDate;
    }

    public interface ITokenProvider : IDisposable
    {
        OAuthToken GetAccessToken();

        OAuthToken GetAccessToken(bool ignoreExistingToken);
    }

    public class OAuthNetworkCredential : NetworkCredential
    {
        public OAuthNetworkCredential(ITokenProvider tokenProvider)
        {
            TokenProvider = tokenProvider;
        }

        public OAuthNetworkCredential(string userName, ITokenProvider tokenProvider)
        {
            UserName = userName;
            TokenProvider = tokenProvider;
        }

        internal ITokenProvider TokenProvider { get; }
    }
}

namespace Aspose.Email.Clients.Smtp
{
    public enum SmtpDeliveryMethod
    {
        Network = 0
    }

    public class SmtpClient : IDisposable
    {
        public SmtpClient()
        {
        }

        public SmtpClient(string host, int port, string username, string password)
        {
            Host = host;
            Port = port;
            Username = username;
            Password = password;
        }

        public string Host { get; set; }
        public int Port { get; set; } = 25;
        public string Username { get; set; }
        public string Password { get; set; }
        public SecurityOptions SecurityOptions { get; set; } = SecurityOptions.Auto;
        public SmtpDeliveryMethod DeliveryMethod { get; set; }
        public ICredentials Credentials { get; set; }
        public int Timeout { get; set; } = 100000;

        public void Send(MailMessage message)
        {
            var mime = MimeBridge.ToMime(message);
            using var client = new MailKit.Net.Smtp.SmtpClient { Timeout = Timeout };
            var socketOptions = SecurityOptions switch
            {
                SecurityOptions.None => MailKit.Security.SecureSocketOptions.None,
                SecurityOptions.SSLExplicit => MailKit.Security.SecureSocketOptions.StartTls,
                SecurityOptions.SSLImplicit => MailKit.Security.SecureSocketOptions.SslOnConnect,
                _ => MailKit.Security.SecureSocketOptions.Auto
            };
            client.Connect(Host, Port, socketOptions);
            if (Credentials is OAuthNetworkCredential oauth)
            {
                var token = oauth.TokenProvider.GetAccessToken();
                client.Authenticate(new MailKit.Security.SaslMechanismOAuth2(oauth.UserName ?? Username, token.Token));
            }
            else if (Credentials is NetworkCredential nc && !string.IsNullOrEmpty(nc.UserName))
            {
                client.Authenticate(nc.UserName, nc.Password);
            }
            else if (!string.IsNullOrEmpty(Username) && client.Capabilities.HasFlag(MailKit.Net.Smtp.SmtpCapabilities.Authentication))
            {
                client.Authenticate(Username, Password ?? string.Empty);
            }
            client.Send(mime);
            client.Disconnect(true);
        }

        /// <summary>
        /// Nothing to release here, because each Send opens and closes its own MailKit connection
        /// and none stays open between calls.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
