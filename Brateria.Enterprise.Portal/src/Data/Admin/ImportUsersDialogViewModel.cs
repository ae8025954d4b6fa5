using Microsoft.Graph;
using Microsoft.Identity.Web;

namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// The users of the directory (Microsoft Graph) that the import dialog offers, and those the
/// administrator ticked.
/// </summary>
public class ImportUsersDialogViewModel(GraphServiceClient graphServiceClient, MicrosoftIdentityConsentAndConditionalAccessHandler consentHandler)
{
    public List<ImportUser> Users { get; } = new();

    public List<ImportUser> Selected { get; } = new();

    public bool IsLoaded { get; private set; }

    public string Error { get; private set; }

    public async Task LoadAsync()
    {
        IsLoaded = true;
        try
        {
            var users = await graphServiceClient.Users.GetAsync();
            Users.AddRange(users?.Value?.Select(u => new ImportUser { ExtId = u.Id, UserName = u.UserPrincipalName, Email = u.Mail }) ?? []);
        }
        catch (Exception ex)
        {
            // A missing consent sends the browser to the sign-in; anything else is shown.
            consentHandler?.HandleException(ex);
            Error = ex.Message;
        }
    }
}
