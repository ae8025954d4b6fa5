/*
 * Sends one prepared Aspose.Email MailMessage over SMTP, Exchange Web Services or Microsoft Graph,
 * chosen from the settings. Send is the only public entry point. For SMTP and EWS it builds a
 * client and sends. For Graph it resolves the sender mailbox, the scopes and an Azure Identity
 * credential, then posts the message as base64 MIME to that user's sendMail endpoint in a bounded
 * retry loop. Device-code sign-in stores a serialized authentication record on disk next to a
 * persisted token cache named from the settings, so a later non-interactive call can reuse a
 * sign-in made earlier with interactive mode allowed. Failures surface as exceptions whose text
 * comes from Graph's JSON error body or from the Azure Identity exception chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Aspose.Email;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Clients.Imap;
using Aspose.Email.Clients.Pop3;
using Aspose.Email.Clients.Smtp;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.MailNotification
{
    public static class OutgoingMailSender
    {
        #region variables

        /// <summary>
        /// Every Graph request targets /users/{sender}/sendMail under this base.
        /// </summary>
        private const string GraphBaseUrl = "https://graph.microsoft.com/v1.0";

        //Reuse the HttpClient so socket resources are not exhausted by many attempts.
        private static readonly HttpClient SharedHttpClient = new();

        #endregion

        #region methods

        /// <summary>
        /// Cancellation is checked once here, before dispatch. The SMTP and EWS sends do not
        /// receive the token, so only the Graph path observes it while sending. report may be null,
        /// and every call goes through ?.Invoke. allowInteractiveGraphDeviceCode matters only for
        /// Graph with device-code authentication.
        /// </summary>
        public static void Send(
            OutgoingMailSettings settings,
            MailMessage message,
            CancellationToken cancellationToken,
            Action<string> report = null,
            bool allowInteractiveGraphDeviceCode = false)
        {
            ArgumentNullException.ThrowIfNull(settings);
            ArgumentNullException.ThrowIfNull(message);

            cancellationToken.ThrowIfCancellationRequested();

            switch (settings.ConnectionType)
            {
                case OutgoingMailTypes.Smtp:
                {
                    report?.Invoke("Logging in to SmtpClient");
                    // The client is disposed when this case block ends, so each Send call opens
                    // and closes its own connection.
                    using var client = CreateSmtpClient(settings);
                    client.Send(message);
                    break;
                }

                case OutgoingMailTypes.Exchange:
                {
                    // Any ExchangeMailProtocol other than MsGraph falls through to the EWS client
                    // below.
                    if (settings.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph)
                    {
                        report?.Invoke("Logging in to Microsoft Graph");
                        SendWithMsGraph(settings, message, cancellationToken, report, allowInteractiveGraphDeviceCode);
                        break;
                    }

                    report?.Invoke("Logging in to EWS client");
                    using var client = CreateEwsClient(settings);
                    client.Send(message);
                    break;
                }

                default:
                    // This is also reached for enum values cast from numbers that match no named
                    // member.
                    throw new Exception("Unhandled OutgoingMailTypes: " +
                        settings.ConnectionType.ToString());
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Builds a new, unconnected client on every call. SecurityOptions.Auto leaves the TLS mode
        /// to the library's automatic detection.
        /// </summary>
        private static SmtpClient CreateSmtpClient(OutgoingMailSettings settings)
        {
            var client = new SmtpClient();
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Host = settings.HostName;
            client.Port = settings.Port;
            client.Username = settings.UserName;
            client.Password = settings.PassWord;
            client.SecurityOptions = SecurityOptions.Auto;
            return client;
        }

        /// <summary>
        /// Each auth type only produces an ICredentials. All of them end in the same GetEWSClient
        /// call against HostName.
        /// </summary>
        private static IEWSClient CreateEwsClient(OutgoingMailSettings settings)
        {
            ICredentials credentials;

            switch (settings.ExchangeAuthType)
            {
                case ExchangeAuthTypes.Basic:
                {
                    // With IsWindowsAuthentication set, UserName, PassWord and Domain are ignored
                    // and the process's own network identity is used.
                    credentials = settings.IsWindowsAuthentication ?
                        CredentialCache.DefaultNetworkCredentials :
                        new NetworkCredential(
                            settings.UserName,
                            settings.PassWord,
                            settings.Domain);
                    break;
                }

                case ExchangeAuthTypes.Ropc:
                {
                    // This is the delegated EWS scope. The token provider requests it with the
                    // user's own name and password against the given tenant and app.
                    var scopes = new[] { "EWS.AccessAsUser.All" };

                    var tokenProvider =
                        new AzureROPCTokenProvider(
                            settings.TenantId?.Trim(),
                            settings.ClientId?.Trim(),
                            settings.ClientSecret?.Trim(),
                            settings.UserName,
                            settings.PassWord,
                            scopes);

                    // With ROPC a user signs in, so that user's name goes on the credential.
                    credentials = new OAuthNetworkCredential(tokenProvider)
                    {
                        UserName = settings.UserName
                    };
                    break;
                }

                case ExchangeAuthTypes.ClientCreds:
                {
                    var tokenProvider =
                        new AzureClientCredsTokenProvider(
                            settings.TenantId,
                            settings.ClientId,
                            settings.ClientSecret);

                    // Client credentials have no signed-in user, so the From address names the
                    // mailbox on the credential.
                    credentials = new OAuthNetworkCredential(tokenProvider)
                    {
                        UserName = settings.From
                    };
                    break;
                }

                default:
                    throw new Exception("Unhandled ExchangeAuthType: " +
                        settings.ExchangeAuthType.ToString());
            }

            return EWSClient.GetEWSClient(settings.HostName, credentials);
        }

        //Microsoft Graph transport. It keeps the exact same MailMessage input used by SMTP and EWS.
        private static void SendWithMsGraph(
            OutgoingMailSettings settings,
            MailMessage message,
            CancellationToken cancellationToken,
            Action<string> report,
            bool allowInteractiveDeviceCode)
        {
            // The sender is resolved first, so a missing From fails before any credential is built
            // or any device-code sign-in starts.
            string senderAddress = ResolveGraphSender(settings);
            string[] scopes = GetGraphScopes(settings.MsGraphAuthType);
            // The credential is built once, outside the loop. For device code with interactive
            // mode allowed and no stored record, the user signs in here.
            var credential = CreateGraphCredential(
                settings,
                scopes,
                cancellationToken,
                report,
                allowInteractiveDeviceCode);

            // The MIME is serialized once. Each attempt re-encodes the same bytes.
            byte[] emlBytes = ToEmlBytes(message);
            string url = GraphBaseUrl + "/users/" + Segment(senderAddress) + "/sendMail";
            // attempt counts requests sent. The loop increments it before each send, so the first
            // request is attempt 1.
            int attempt = 0;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;

                // A fresh HttpRequestMessage is needed on each pass because HttpClient will not
                // send the same request instance twice.
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    // The token is fetched on every attempt, so a token that expires during a long
                    // Retry-After wait is replaced. The credential returns its cached token while
                    // that token is still valid.
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Bearer",
                        GetGraphToken(credential, scopes, settings.MsGraphAuthType, cancellationToken));
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Graph's sendMail accepts a base64-encoded MIME body when the content type is
                    // text/plain.
                    request.Content = new StringContent(
                        Convert.ToBase64String(emlBytes),
                        Encoding.UTF8,
                        "text/plain");

                    using var response = SharedHttpClient.SendAsync(request, cancellationToken)
                        .GetAwaiter().GetResult();

                    // Retries happen only while attempt < 4, so at most four requests are sent.
                    // For example, three 503 replies cause three waits. A fourth 503 skips this
                    // branch, is not a success, and throws the service/transient error message.
                    if (IsGraphTransientStatusCode(response.StatusCode) && attempt < 4)
                    {
                        TimeSpan delay = GetRetryDelay(response.Headers);
                        report?.Invoke("Microsoft Graph throttled or returned a transient error. Retrying in " +
                            delay.TotalSeconds.ToString("0") + " seconds.");
                        Task.Delay(delay, cancellationToken).GetAwaiter().GetResult();
                        continue;
                    }

                    // Any 2xx status ends the loop. Graph normally answers sendMail with 202
                    // Accepted.
                    if (response.IsSuccessStatusCode)
                    {
                        report?.Invoke(BuildGraphAcceptedMessage(response));
                        break;
                    }

                    // The body is read only on failure, to build the error detail.
                    string text = response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult();
                    throw new Exception(BuildGraphFailureMessage(
                        response.StatusCode,
                        response.ReasonPhrase,
                        text));
                }
            }
        }

        //Creates the credential for the selected Microsoft 365/Entra authentication method.
        private static TokenCredential CreateGraphCredential(
            OutgoingMailSettings settings,
            string[] scopes,
            CancellationToken cancellationToken,
            Action<string> report,
            bool allowInteractiveDeviceCode)
        {
            // Each branch attaches the persisted token cache from CreateTokenCacheOptions, so a
            // later run with the same settings Id and ClientId can reuse a cached token. TenantId
            // and ClientId are trimmed before use.
            switch (settings.MsGraphAuthType)
            {
                case MsGraphAuthTypes.ClientCredentials:
                    return new ClientSecretCredential(
                        settings.TenantId?.Trim(),
                        settings.ClientId?.Trim(),
                        settings.ClientSecret,
                        new ClientSecretCredentialOptions
                        {
                            TokenCachePersistenceOptions = CreateTokenCacheOptions(settings)
                        });

                case MsGraphAuthTypes.Ropc:
                    return new UsernamePasswordCredential(
                        settings.UserName,
                        settings.PassWord,
                        settings.TenantId?.Trim(),
                        settings.ClientId?.Trim(),
                        new UsernamePasswordCredentialOptions
                        {
                            TokenCachePersistenceOptions = CreateTokenCacheOptions(settings)
                        });

                case MsGraphAuthTypes.DeviceCode:
                    return CreateDeviceCodeCredential(settings, scopes, cancellationToken, report, allowInteractiveDeviceCode);

                default:
                    throw new Exception("Unhandled MsGraphAuthType: " +
                        settings.MsGraphAuthType.ToString());
            }
        }

        //Device code uses the public client id. It does not use and should not receive a client secret.
        private static DeviceCodeCredential CreateDeviceCodeCredential(
            OutgoingMailSettings settings,
            string[] scopes,
            CancellationToken cancellationToken,
            Action<string> report,
            bool allowInteractiveDeviceCode)
        {
            // This is null when no record file exists, meaning no device-code sign-in has been
            // saved for these settings.
            var authenticationRecord = LoadAuthenticationRecord(settings);

            // A non-interactive run with no record fails here at once, instead of starting a
            // device-code flow that no one can answer.
            if (!allowInteractiveDeviceCode && authenticationRecord == null)
            {
                throw new InvalidOperationException(
                    "MS Graph device-code token is not available. Send a test mail from Designer once to sign in and populate the delegated token cache.");
            }

            var credential = new DeviceCodeCredential(new DeviceCodeCredentialOptions
            {
                TenantId = settings.TenantId?.Trim(),
                ClientId = settings.ClientId?.Trim(),
                TokenCachePersistenceOptions = CreateTokenCacheOptions(settings),
                AuthenticationRecord = authenticationRecord,
                DeviceCodeCallback = (code, cancellation) =>
                {
                    // This is a second guard. With a stored record, the credential first tries the
                    // token cache silently and falls back to the device-code flow if that fails.
                    // Throwing here means a non-interactive run never prompts.
                    if (!allowInteractiveDeviceCode)
                        throw new InvalidOperationException(
                            "MS Graph device-code token is not available. Send a test mail from Designer once to sign in and populate the delegated token cache.");

                    // The device-code instructions shown to the user are passed to report. No
                    // other output channel exists here.
                    report?.Invoke(code.Message);
                    return Task.CompletedTask;
                }
            });

            // In interactive mode with no record, the user signs in now and the record is saved,
            // so later runs, interactive or not, take the silent path. If a record already exists,
            // nothing runs here, and GetGraphToken may still trigger the callback.
            if (allowInteractiveDeviceCode && authenticationRecord == null)
            {
                var record = credential.Authenticate(
                    new TokenRequestContext(scopes),
                    cancellationToken);
                SaveAuthenticationRecord(settings, record);
            }

            return credential;
        }

        //Gets an access token and converts common Azure Identity authentication problems into clear Designer/log messages.
        private static string GetGraphToken(
            TokenCredential credential,
            string[] scopes,
            MsGraphAuthTypes authType,
            CancellationToken cancellationToken)
        {
            // For device code this call may block while the user completes sign-in. Only
            // AuthenticationFailedException instances matching a filter below are rewrapped.
            // Client-credentials failures, other ROPC failures and non-authentication exceptions
            // propagate unchanged.
            try
            {
                var token = credential.GetToken(new TokenRequestContext(scopes), cancellationToken);
                return token.Token;
            }
            catch (AuthenticationFailedException ex) when (
                authType == MsGraphAuthTypes.Ropc &&
                ContainsExceptionText(ex, "AADSTS50076"))
            {
                throw new InvalidOperationException(
                    "MS Graph ROPC authentication failed: Microsoft Entra ID requires multi-factor authentication for this user (AADSTS50076). ROPC cannot complete MFA or other interactive Conditional Access challenges. " +
                    "Use device-code authentication for delegated MFA sign-in, or use client credentials for app-only mailbox access.",
                    ex);
            }
            catch (AuthenticationFailedException ex) when (
                authType == MsGraphAuthTypes.DeviceCode &&
                ContainsExceptionText(ex, "AADSTS7000218"))
            {
                throw new InvalidOperationException(
                    "MS Graph device-code authentication failed: Microsoft Entra ID returned AADSTS7000218 because the app registration is not enabled as a public client. " +
                    "In Azure Portal > Microsoft Entra ID > App registrations > Authentication > Advanced settings, set 'Allow public client flows' to 'Yes'. " +
                    "Device-code authentication does not use a client secret.",
                    ex);
            }
            catch (AuthenticationFailedException ex) when (authType == MsGraphAuthTypes.DeviceCode)
            {
                throw new InvalidOperationException(
                    "MS Graph device-code authentication failed: " + GetExceptionMessages(ex),
                    ex);
            }
        }

        //The From address selects the sendMail target mailbox. The fallback to the user name applies
        //only to ResourceOwnerPasswordCredential.
        private static string ResolveGraphSender(OutgoingMailSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings.From))
                return settings.From;

            if (settings.MsGraphAuthType == MsGraphAuthTypes.Ropc && !string.IsNullOrWhiteSpace(settings.UserName))
                return settings.UserName;

            throw new InvalidOperationException(
                "MS Graph outgoing mail requires a From address to select the sender mailbox.");
        }

        //Client-credentials mail.send flow uses the Microsoft Graph application .default scope. Delegated flows request the permissions
        //required to send a message and refresh tokens where available.
        private static string[] GetGraphScopes(MsGraphAuthTypes authType)
        {
            // .default requests the permissions already granted to the app. It is the only form
            // accepted by the client-credentials flow.
            if (authType == MsGraphAuthTypes.ClientCredentials)
                return new[] { "https://graph.microsoft.com/.default" };

            return new[] { "Mail.Send", "Mail.Send.Shared", "offline_access" };
        }

        private static TokenCachePersistenceOptions CreateTokenCacheOptions(OutgoingMailSettings settings)
        {
            // The name combines Id and the trimmed ClientId, so different settings or apps get
            // separate caches. The unsafe flag lets persistence fall back to plaintext where the
            // platform offers no protected store. Unlike the record file name, this name uses Id
            // even when it is empty.
            return new TokenCachePersistenceOptions
            {
                Name = "Brateria.MsGraph.OutgoingMail." + settings.Id.ToString() + "." + settings.ClientId?.Trim(),
                UnsafeAllowUnencryptedStorage = true
            };
        }

        private static AuthenticationRecord LoadAuthenticationRecord(OutgoingMailSettings settings)
        {
            string file = GetAuthenticationRecordFile(settings);
            // A missing file returns null. A damaged file throws from Deserialize instead.
            if (!File.Exists(file))
                return null;

            using var stream = File.OpenRead(file);
            return AuthenticationRecord.Deserialize(stream);
        }

        private static void SaveAuthenticationRecord(OutgoingMailSettings settings, AuthenticationRecord authenticationRecord)
        {
            string file = GetAuthenticationRecordFile(settings);
            // CreateDirectory does nothing when the folder exists. File.Create overwrites any
            // earlier record, so a new sign-in replaces the old one.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);

            using var stream = File.Create(file);
            authenticationRecord.Serialize(stream);
        }

        private static string GetAuthenticationRecordFile(OutgoingMailSettings settings)
        {
            // Every character that is not a letter or digit becomes '_'. For example, ClientId
            // "ab-12.c" gives "ab_12_c". A null ClientId gives an empty part, producing a name
            // like "{id}..authrecord".
            string safeClient = new string((settings.ClientId ?? "").Select(p => char.IsLetterOrDigit(p) ? p : '_').ToArray());
            // When Id is empty, Name is sanitized the same way, or "OutgoingMail" is used if Name
            // is null. Two such settings with the same Name and ClientId share one record file.
            string safeId = settings.Id == Guid.Empty
                ? new string((settings.Name ?? "OutgoingMail").Select(p => char.IsLetterOrDigit(p) ? p : '_').ToArray())
                : settings.Id.ToString();

            // The record lives under per-user local application data, so it belongs to the OS
            // account running the process.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "Brateria", "MsGraphOutgoing", safeId + "." + safeClient + ".authrecord");
        }

        //Converts the Aspose.Email MailMessage to MIME bytes for Graph sendMail with Content-Type: text/plain.
        private static byte[] ToEmlBytes(MailMessage message)
        {
            using var ms = new MemoryStream();
            // DefaultEml writes the whole message as MIME, headers and body parts included, which
            // is the form sendMail expects.
            message.Save(ms, SaveOptions.DefaultEml);
            return ms.ToArray();
        }

        //408, 429 and 5xx responses are transient and are retried.
        private static bool IsGraphTransientStatusCode(HttpStatusCode statusCode)
        {
            // The 503 and 504 checks are already covered by >= 500. The effective set is 408, 429
            // and every 5xx.
            return statusCode == HttpStatusCode.TooManyRequests
                || statusCode == HttpStatusCode.ServiceUnavailable
                || statusCode == HttpStatusCode.GatewayTimeout
                || statusCode == HttpStatusCode.RequestTimeout
                || (int)statusCode >= 500;
        }

        private static TimeSpan GetRetryDelay(HttpResponseHeaders headers)
        {
            var retryAfter = headers.RetryAfter;

            // Delta is preferred. For example, "Retry-After: 30" waits 30 seconds. A Date already
            // in the past clamps to zero, and no header gives 2 seconds. Otherwise the server's
            // value is used as given.
            if (retryAfter?.Delta.HasValue == true)
                return NormalizeDelay(retryAfter.Delta.Value);

            if (retryAfter?.Date.HasValue == true)
                return NormalizeDelay(retryAfter.Date.Value - DateTimeOffset.UtcNow);

            return TimeSpan.FromSeconds(2);
        }

        private static TimeSpan NormalizeDelay(TimeSpan delay)
        {
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }

        private static string Segment(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        //Formats the HTTP status and the Graph error body. Graph returns JSON errors with an inner message; it is extracted best-effort.
        private static string BuildGraphFailureMessage(HttpStatusCode statusCode, string reasonPhrase, string responseText)
        {
            string detail = BuildErrorDetail(responseText);

            // Casting to object gives both branches of the ternary a common type. For example, 403
            // with reason "Forbidden" gives "403 Forbidden", and 429 with an empty reason gives
            // "429 TooManyRequests".
            string status = $"{(int)statusCode} {(!string.IsNullOrWhiteSpace(reasonPhrase) ? reasonPhrase : (object)statusCode)}";

            if (statusCode == HttpStatusCode.Unauthorized)
                return $"MS Graph authentication failed ({status}): {detail}. Check the tenant/client settings and delegated token sign-in.";

            if (statusCode == HttpStatusCode.Forbidden)
                return $"MS Graph authorization failed ({status}): {detail}. Check Graph API permissions, admin consent, mailbox access and application access policies.";

            // Unlike the other branches, this message starts with the fixed token
            // ErrorItemNotFound.
            if (statusCode == HttpStatusCode.NotFound)
                return "ErrorItemNotFound: MS Graph resource not found (" + status + "): " + detail;

            // This is reached only after SendWithMsGraph has used up its retries, since 429 is
            // treated as transient there.
            if (statusCode == HttpStatusCode.TooManyRequests)
                return $"MS Graph throttling limit reached ({status}): {detail}. Retry later or reduce sending rate.";

            if ((int)statusCode >= 500)
                return "MS Graph service/transient error (" + status + "): " + detail;

            return "MS Graph request failed (" + status + "): " + detail;
        }

        private static string BuildGraphAcceptedMessage(HttpResponseMessage response)
        {
            // request-id is preferred, with client-request-id as the fallback. With neither, the
            // message ends after the submission note. The status reads like "(202 Accepted)".
            string requestId = GetHeaderValue(response, "request-id") ?? GetHeaderValue(response, "client-request-id");
            string traceId = string.IsNullOrWhiteSpace(requestId)
                ? ""
                : " Request id: " + requestId + ".";

            return string.Format(
                CultureInfo.InvariantCulture,
                "Microsoft Graph accepted the sendMail request ({0} {1}). This confirms submission, not final delivery.{2}",
                (int)response.StatusCode,
                response.StatusCode,
                traceId);
        }

        private static string GetHeaderValue(HttpResponseMessage response, string headerName)
        {
            if (!response.Headers.TryGetValues(headerName, out var values))
                return null;

            // Only the first value of a repeated header is used.
            return values.FirstOrDefault();
        }

        /// <summary>
        /// Merges Graph's error code and message. For example,
        /// {"error":{"code":"ErrorAccessDenied","message":"Access is denied."}} gives
        /// "ErrorAccessDenied: Access is denied." A message that already contains the code is
        /// returned alone. A non-JSON body comes back as raw text, and an empty body gives "".
        /// </summary>
        private static string BuildErrorDetail(string text)
        {
            string message = ExtractErrorMessage(text);
            string code = ExtractErrorCode(text);

            if (string.IsNullOrWhiteSpace(code))
                return message;

            if (!string.IsNullOrWhiteSpace(message) && message.Contains(code, StringComparison.OrdinalIgnoreCase))
                return message;

            if (!string.IsNullOrWhiteSpace(message))
                return code + ": " + message;

            return code;
        }

        /// <summary>
        /// Falls back to the raw body when it is not JSON or lacks error.message. A non-string
        /// message makes GetString throw, which is caught, so the raw body is returned. A JSON null
        /// message returns null.
        /// </summary>
        private static string ExtractErrorMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            try
            {
                using var doc = JsonDocument.Parse(text);

                if (doc.RootElement.TryGetProperty("error", out var error) &&
                    error.TryGetProperty("message", out var message))
                {
                    return message.GetString();
                }
            }
            catch
            {
                //Best effort only.
            }

            return text;
        }

        /// <summary>
        /// Returns "" whenever error.code is absent, null, not a string, or the body does not
        /// parse.
        /// </summary>
        private static string ExtractErrorCode(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            try
            {
                using var doc = JsonDocument.Parse(text);

                if (doc.RootElement.TryGetProperty("error", out var error) &&
                    error.TryGetProperty("code", out var code))
                {
                    return code.GetString() ?? "";
                }
            }
            catch
            {
                //Best effort only.
            }

            return "";
        }

        /// <summary>
        /// Checks each Message along the InnerException chain, ignoring case, so an error code
        /// nested in a wrapped exception is still found.
        /// </summary>
        private static bool ContainsExceptionText(Exception ex, string value)
        {
            while (ex != null)
            {
                if (ex.Message?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                ex = ex.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Joins the distinct non-blank messages along the InnerException chain with spaces, in
        /// first-seen order. For example, the chain "Auth failed.", "Auth failed.", "Timeout" gives
        /// "Auth failed. Timeout".
        /// </summary>
        private static string GetExceptionMessages(Exception ex)
        {
            var messages = new List<string>();

            while (ex != null)
            {
                if (!string.IsNullOrWhiteSpace(ex.Message))
                    messages.Add(ex.Message);

                ex = ex.InnerException;
            }

            return string.Join(" ", messages.Distinct());
        }

        #endregion
    }
}
