/*
 * Registers the ZGW clients with fixed endpoints and JWT settings, then drives an IZgwApiClient
 * through a case workflow. The workflow picks the first zaaktype and creates a zaak. It can then
 * create a document of the first informatieobjecttype, link it to the zaak, and set the zaak to
 * the first statustype of its zaaktype. Later steps need the zaak's Url and the zaaktype's Url, so
 * the zaak must exist first. A second method uploads bytes to an existing document and reads them
 * back, and errors are printed rather than rethrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.CommonGround.Configuration;
using Brateria.Enterprise.CommonGround.Extensions;
using Brateria.Enterprise.CommonGround.Services;
using Brateria.Enterprise.CommonGround.Models.Zaken;
using Brateria.Enterprise.CommonGround.Models.Documenten;
using Brateria.Enterprise.CommonGround.Models.Catalogi;

namespace Brateria.Enterprise.CommonGround.Examples;

/// <summary>
/// Example usage of the ZGW API client
/// </summary>
public class ZgwClientExample
{
    /// <summary>
    /// Configure services for dependency injection
    /// </summary>
    public static IServiceProvider SetupServices()
    {
        var services = new ServiceCollection();
        
        // Configure ZGW API clients
        services.AddZgwApiClients(options =>
        {
            options.CatalogiApiUrl = "https://catalogi.example.com";
            options.DocumentenApiUrl = "https://documenten.example.com"; 
            options.ZakenApiUrl = "https://zaken.example.com";
            options.TimeoutSeconds = 30;
            
            // JWT authentication (most common for ZGW)
            options.Authentication.Type = ZgwAuthenticationType.JWT;
            options.Authentication.ClientId = "your-client-id";
            options.Authentication.Secret = "your-secret-key";
            // These become the user_representation and user_id claims and are also what the audit
            // getters return.
            options.Authentication.UserRepresentation = "Brateria Enterprise";
            options.Authentication.ApplicationId = "brateria-enterprise";
        });

        // The caller resolves IZgwApiClient from this provider.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Example workflow: Create zaak, add document, and set status
    /// </summary>
    public static async Task ExampleWorkflowAsync(IZgwApiClient zgwClient)
    {
        try
        {
            // 1. Get available zaaktypen (case types)
            Console.WriteLine("Getting available zaaktypen...");
            // Requests a single page of at most 10 entries.
            var zaaktypenResponse = await zgwClient.Catalogi.GetZaakTypenAsync(pageSize: 10);
            
            // Using != true treats a null response (the ?. yields null) and an empty Results
            // alike, ending the workflow early.
            if (zaaktypenResponse?.Results.Any() != true)
            {
                Console.WriteLine("No zaaktypen found");
                return;
            }

            // The first entry is taken, so which zaaktype is used depends on the order the server
            // returns.
            var zaakType = zaaktypenResponse.Results.First();
            Console.WriteLine($"Using zaaktype: {zaakType.Omschrijving}");

            // 2. Create a new zaak
            Console.WriteLine("Creating new zaak...");
            var createZaakRequest = new CreateZaakRequest
            {
                Bronorganisatie = "123456789", // Should be actual organization RSIN
                Omschrijving = "Example zaak created by Brateria Enterprise",
                ZaakType = zaakType.Url,
                VerantwoordelijkeOrganisatie = "123456789",
                Startdatum = DateTime.Now
            };

            // Everything after this needs zaak.Url, so a null result stops the workflow.
            var zaak = await zgwClient.Zaken.CreateZaakAsync(createZaakRequest);
            if (zaak == null)
            {
                Console.WriteLine("Failed to create zaak");
                return;
            }

            Console.WriteLine($"Created zaak with identificatie: {zaak.Identificatie}");

            // 3. Get available informatie object types
            var informatieObjectTypenResponse = await zgwClient.Catalogi.GetInformatieObjectTypenAsync(pageSize: 5);
            // Using == true skips the document steps on a null or empty response, but the workflow
            // still goes on to the status step.
            if (informatieObjectTypenResponse?.Results.Any() == true)
            {
                var informatieObjectType = informatieObjectTypenResponse.Results.First();

                // 4. Create a document
                Console.WriteLine("Creating document...");
                var createDocumentRequest = new CreateEnkelvoudigInformatieObjectRequest
                {
                    Bronorganisatie = "123456789",
                    Creatiedatum = DateTime.Now,
                    Titel = "Example Document",
                    Auteur = "Brateria Enterprise",
                    InformatieobjectType = informatieObjectType.Url,
                    Beschrijving = "Document created as example"
                };

                // The returned document's Url is what the link request refers to.
                var document = await zgwClient.Documenten.CreateEnkelvoudigInformatieObjectAsync(createDocumentRequest);
                if (document != null)
                {
                    Console.WriteLine($"Created document: {document.Titel}");

                    // 5. Link document to zaak
                    Console.WriteLine("Linking document to zaak...");
                    // The link joins the document Url and the zaak Url.
                    var linkDocumentRequest = new CreateZaakInformatieObjectRequest
                    {
                        InformatieObject = document.Url,
                        Zaak = zaak.Url,
                        Titel = "Bijlage bij zaak",
                        Beschrijving = "Document linked via API example"
                    };

                    var zaakInformatieObject = await zgwClient.Zaken.CreateZaakInformatieObjectAsync(linkDocumentRequest);
                    if (zaakInformatieObject != null)
                    {
                        Console.WriteLine("Successfully linked document to zaak");
                    }
                }
            }

            // 6. Set zaak status
            var statusTypenResponse = await zgwClient.Catalogi.GetStatusTypenAsync(zaakType.Url);
            // Status types are filtered by the zaak's own zaaktype Url, so the chosen status
            // belongs to that type.
            if (statusTypenResponse?.Results.Any() == true)
            {
                var statusType = statusTypenResponse.Results.First();
                
                Console.WriteLine("Setting zaak status...");
                var createStatusRequest = new CreateStatusRequest
                {
                    Zaak = zaak.Url,
                    StatusType = statusType.Url,
                    DatumStatusGezet = DateTime.Now,
                    Statustoelichting = "Status set via API example"
                };

                var status = await zgwClient.Zaken.CreateStatusAsync(createStatusRequest);
                if (status != null)
                {
                    Console.WriteLine("Successfully set zaak status");
                }
            }

            // This is printed even when the optional document or status steps were skipped.
            Console.WriteLine("Example workflow completed successfully!");
        }
        catch (ZgwApiException ex)
        {
            // Placed before the general catch so API failures print the status code and, when
            // present, the detail.
            Console.WriteLine($"ZGW API Error: {ex.Message}");
            Console.WriteLine($"Status Code: {ex.StatusCode}");
            
            // ErrorResponse can be null, for example when no error body was parsed.
            if (ex.ErrorResponse != null)
            {
                Console.WriteLine($"Error Detail: {ex.ErrorResponse.Detail}");
            }
        }
        catch (Exception ex)
        {
            // Any other exception lands here, so this method never throws to its caller.
            Console.WriteLine($"General Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Example of working with document content
    /// </summary>
    public static async Task DocumentContentExampleAsync(IZgwApiClient zgwClient, string documentUrl)
    {
        // Only ZgwApiException is caught here, so other exceptions reach the caller, unlike in
        // ExampleWorkflowAsync.
        try
        {
            // Upload content to document
            var contentBytes = System.Text.Encoding.UTF8.GetBytes("This is sample document content");
            
            Console.WriteLine("Uploading document content...");
            // The content goes up as UTF-8 bytes under the given file name.
            var updatedDocument = await zgwClient.Documenten.UploadInformatieObjectContentAsync(
                documentUrl, contentBytes, "sample.txt");
                
            if (updatedDocument != null)
            {
                Console.WriteLine($"Uploaded content to document: {updatedDocument.Titel}");

                // Download document content
                Console.WriteLine("Downloading document content...");
                // The download runs only when the upload returned a document.
                var downloadedContent = await zgwClient.Documenten.DownloadInformatieObjectContentAsync(documentUrl);
                
                if (downloadedContent != null)
                {
                    // Decoding as UTF-8, the same encoding used for the upload, lets the sample
                    // text round-trip unchanged.
                    var contentText = System.Text.Encoding.UTF8.GetString(downloadedContent);
                    Console.WriteLine($"Downloaded content: {contentText}");
                }
            }
        }
        catch (ZgwApiException ex)
        {
            Console.WriteLine($"Error working with document content: {ex.Message}");
        }
    }
}
