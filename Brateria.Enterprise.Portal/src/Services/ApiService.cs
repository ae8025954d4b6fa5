/*
 * Builds the portal's project list from a protected web API. It gets a bearer token for the
 * signed-in user, then fetches projects, accounts and flows in that order, and attaches each
 * account and flow to the project whose Id ends its Project reference. A failed request throws an
 * ApplicationException carrying the status code. Only exceptions whose message names
 * MsalUiRequiredException go to the consent handler.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Identity.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Services;

/// <summary>
/// Holds only injected services and keeps no state between calls, since each call builds its own
/// HttpClient.
/// </summary>
public class ApiService : IApiService
{
    private readonly IHttpClientFactory _clientFactory;
    private readonly ITokenAcquisition _tokenAcquisition;
    private readonly IConfiguration _configuration;
    private readonly MicrosoftIdentityConsentAndConditionalAccessHandler _consentHandler;

    public ApiService(IHttpClientFactory clientFactory, ITokenAcquisition tokenAcquisition, IConfiguration configuration, MicrosoftIdentityConsentAndConditionalAccessHandler consentHandler)
    {
        _clientFactory = clientFactory;
        _tokenAcquisition = tokenAcquisition;
        _configuration = configuration;
        _consentHandler = consentHandler;
    }

    public async Task<List<Projects>> GetApiProjectsAsync()
    {
        try
        {
            // A fresh client per call, so the base address and headers set below affect only this
            // method's requests.
            var client = _clientFactory.CreateClient();
            var scope = _configuration["CallApi:ScopeForAccessToken"];
            // The scope is read from configuration and passed as a single-element array; the token
            // is requested for the signed-in user.
            var accessToken = await _tokenAcquisition.GetAccessTokenForUserAsync(new[] { scope });
            // Relative paths such as api/v1/projects resolve against this base, so a base path
            // without a trailing slash loses its last segment.
            client.BaseAddress = new Uri(_configuration["CallApi:ApiBaseAddress"]);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            List<Projects> projects = new List<Projects>();

            // Get all projects
            HttpResponseMessage response = await client.GetAsync("api/v1/projects");
            // Each request must succeed before the next one is made; any non-success status throws
            // with the status code and reason phrase.
            if (response.IsSuccessStatusCode)
            {
                string responseBody = await response.Content.ReadAsStringAsync();
                List<ApiProject> apiProjects = JsonConvert.DeserializeObject<List<ApiProject>>(responseBody);

                // Get all accounts
                response = await client.GetAsync("api/v1/accounts");
                if (response.IsSuccessStatusCode)
                {
                    responseBody = await response.Content.ReadAsStringAsync();
                    List<ApiAccount> apiAccounts = JsonConvert.DeserializeObject<List<ApiAccount>>(responseBody);

                    // Get all flows
                    response = await client.GetAsync("api/v1/flows");
                    List<ApiWorkflow> apiFlows = null;
                    if (response.IsSuccessStatusCode)
                    {
                        responseBody = await response.Content.ReadAsStringAsync();
                        apiFlows = JsonConvert.DeserializeObject<List<ApiWorkflow>>(responseBody);
                    }
                    else
                    {
                        throw new ApplicationException($"Status code: {response.StatusCode}, Error: {response.ReasonPhrase}");
                    }

                    // Output keeps the order of the projects response, and every project gets
                    // non-null, possibly empty, Accounts and Workflows lists.
                    foreach (ApiProject apiProject in apiProjects)
                    {
                        Projects prj = new Projects
                        {
                            Name = apiProject.Name,
                            Id = apiProject.Id,
                            Accounts = new List<Accounts>(),
                            Workflows = new List<Workflows>()
                        };

                        // Matching uses the suffix of the account's Project reference. For Id 7, a
                        // reference ending in /7 matches, while one ending in /17 does not,
                        // because the slash is part of the suffix.
                        foreach (ApiAccount acc in apiAccounts.Where(a => a.Project.EndsWith("/" + prj.Id.ToString())))
                        {
                            prj.Accounts.Add(new Accounts
                            {
                                Id = acc.Id,
                                Name = acc.Name
                            });
                        }

                        // Flows are matched to projects by the same suffix rule as accounts.
                        foreach (ApiWorkflow wf in apiFlows.Where(w => w.Project.EndsWith("/" + prj.Id.ToString())))
                        {
                            prj.Workflows.Add(new Workflows
                            {
                                Id = wf.Id,
                                Name = wf.Name
                            });
                        }

                        projects.Add(prj);
                    }
                    return projects;
                }
                else
                {
                    throw new ApplicationException($"Status code: {response.StatusCode}, Error: {response.ReasonPhrase}");
                }
            }
            else
            {
                throw new ApplicationException($"Status code: {response.StatusCode}, Error: {response.ReasonPhrase}");
            }
        }
        catch (Exception ex) when (ex.Message.Contains("MsalUiRequiredException"))
        {
            // The handler receives the exception and null is returned instead of a list, so
            // callers must allow for null. Other exceptions, including the ApplicationException
            // raised above unless its reason phrase names that exception, fail the filter and
            // propagate.
            _consentHandler.HandleException(ex);
            return null;
        }
    }
}
