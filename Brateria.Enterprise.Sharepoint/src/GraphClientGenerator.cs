/*
 * Creates a Graph client authenticated by client-secret credentials, whose constructor takes the
 * tenant id before the client id.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;

namespace Brateria.Enterprise.Sharepoint;
internal class GraphClientGenerator
{
    internal static GraphServiceClient GenerateGraphClient(string clientId, string tenantId, string clientSecret)
    {
        return new GraphServiceClient(new ClientSecretCredential(tenantId, clientId, clientSecret));
    }
}
