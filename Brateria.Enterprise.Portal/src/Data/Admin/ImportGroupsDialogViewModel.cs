using Microsoft.Graph;
using Microsoft.Identity.Web;

namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// The groups of the directory (Microsoft Graph) of the administrator's tenant that the import
/// dialog offers, and those the administrator ticked.
/// </summary>
public class ImportGroupsDialogViewModel(GraphServiceClient graphServiceClient, MicrosoftIdentityConsentAndConditionalAccessHandler consentHandler, string tenantId)
{
    public string TenantId { get; } = tenantId;

    public List<ImportGroup> Groups { get; } = new();

    public List<ImportGroup> Selected { get; } = new();

    public bool IsLoaded { get; private set; }

    public string Error { get; private set; }

    public async Task LoadAsync()
    {
        IsLoaded = true;
        try
        {
            var groups = await graphServiceClient.Groups.GetAsync();
            Groups.AddRange(groups?.Value?.Select(g => new ImportGroup { ExtId = g.Id, GroupName = g.DisplayName }) ?? []);
        }
        catch (Exception ex)
        {
            consentHandler?.HandleException(ex);
            Error = ex.Message;
        }
    }
}
