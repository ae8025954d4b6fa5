using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using RestSharp;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Security;
using System.Text.Json;

namespace Brateria.Enterprise.Callbacks;

public class CallBackHandler
{
    /// <summary>
    /// Creates a RestClient that can optionally accept self-signed certificates
    /// </summary>
    private RestClient CreateRestClient(Uri callbackUri, bool allowSelfSignedCertificates = false)
    {
        if (callbackUri.Scheme == Uri.UriSchemeHttps && allowSelfSignedCertificates)
        {
            // Use RestClientOptions to accept self-signed certificates
            var options = new RestClientOptions(callbackUri)
            {
                RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    // Only chain errors (as caused by a self-signed certificate) are tolerated
                    return sslPolicyErrors == SslPolicyErrors.None || sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors;
                }
            };

            return new RestClient(options);
        }
        else
        {
            return new RestClient(callbackUri);
        }
    }

    /// <summary>
    /// Hook for additional HTTPS-specific settings of the RestClient
    /// </summary>
    private void ConfigureHttpsClient(RestClient client, Uri callbackUri)
    {
    }

    /// <summary>
    /// Sends a notification to the specified callback URI about the process state.
    /// </summary>
    /// <param name="callbackUri">The URI to send the callback to.</param>
    /// <param name="processId"> The ID of the process that has completed.</param>
    /// <param name="state"> The state of the process that has completed.</param>
    /// <param name="progress"> A progress reporter for logging purposes.</param>
    public void SendProcessNotification(Uri callbackUri, int processId, CallbackStates state, IProgress<ProgressMessage> progress)
    {
        // A missing callback address is a silent no-op, with nothing reported.
        if (callbackUri == null)
        {
            return;
        }
        // Validate supported URI schemes
        if (callbackUri.Scheme != Uri.UriSchemeHttp && callbackUri.Scheme != Uri.UriSchemeHttps)
        {
            // An unsupported scheme is reported once and never retried.
            progress.Report(new ProgressMessage("Unsupported callback URI scheme: " + callbackUri.Scheme + ". Only HTTP and HTTPS are supported."));
            return;
        }

        int maxRetries = 4;
        // Only ZoneSelection and ReadyForDownload get a link; any other state still sends the
        // callback, with an empty uri. Relative paths resolve against the base Uri, so a base
        // without a trailing slash loses its last segment. Process 42 in ZoneSelection links to
        // PortalBaseUrl plus "zoneselection/42".
        string uri = state == CallbackStates.ValidationReady ?
                     new Uri(Global.PortalBaseUrl, "zoneselection/" + processId.ToString()).ToString() :
                     state == CallbackStates.DownloadReady ? new Uri(Global.ApiBaseUrl, $"processes/{processId}/download").ToString() : "";

        // At most four attempts, with 2-second pauses after each of the first three failures: 6
        // seconds of pausing, plus up to 30 seconds per request.
        for (int retries = 0; retries < maxRetries; retries++)
        {
            try
            {
                // Create anonymous object with process ID and state, then serialize to JSON
                var callbackData = new { ProcessId = processId, CallbackState = state.ToString(), uri = uri };

                // Default serializer options keep the declared member names, so the body carries
                // ProcessId, CallbackState (the enum name) and uri.
                string jsonPayload = JsonSerializer.Serialize(callbackData);

                progress.Report(new ProgressMessage($"Sending callback notification ({retries + 1}) to {callbackUri} using {callbackUri.Scheme.ToUpper()}", processId));
                progress.Report(new ProgressMessage(jsonPayload, processId, ProgressTypes.Obsolete));

                // Create and configure REST request
                var request = new RestRequest("", Method.Post);
                request.AddParameter("application/json", jsonPayload, ParameterType.RequestBody); // Set JSON content
                request.Timeout = TimeSpan.FromSeconds(30); // Set 30-second timeout

                // Execute request using appropriate client configuration
                RestClient client = CreateRestClient(callbackUri);

                // Configure HTTPS-specific settings if needed
                if (callbackUri.Scheme == Uri.UriSchemeHttps)
                {
                    ConfigureHttpsClient(client, callbackUri);
                }

                var response = client.Execute(request);

                // Verify successful response
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Only 200 counts as success. Any other status, including 201 or 204, is
                    // thrown here and retried.
                    throw new Exception($"{(int)response.StatusCode} : {response.Content}");
                }
            }
            catch (Exception ex)
            {
                progress.Report(new ProgressMessage("Callback notification failed: " + ex.Message));
                if (retries < maxRetries - 1)
                {
                    System.Threading.Thread.Sleep(2000); // Wait for 2 seconds before retrying
                    continue;
                }
                progress.Report(new ProgressMessage("Callback notification failed on all attempts"));
                // The retry budget is spent, so the break below ends the loop even after a
                // failure.
                retries = maxRetries;
            }
            break; // Exit the loop on success
        }
    }
}
