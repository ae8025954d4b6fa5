/*
 * Serves the administration settings page: on first render it checks that the signed-in user may
 * see the Administration module and holds global admin rights, and it offers a picker over every
 * Serilog log level. The check runs inside a fresh DI scope, with the spinner shown for the whole
 * check and any failure logged and reported as a translated error. A chosen level goes straight to
 * the injected ApplicationSettings. Dispose closes the modal and spinner services and drops the
 * injected references.
 */
#region Using Directives

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Serilog.Events;
using System.Linq;
using Telerik.Blazor.Components;

#endregion

namespace Brateria.Enterprise.Portal.Pages;

public class AdminSettingsModel : CompBase<AdminRoles>
{
    #region Public Properties

    [Inject] protected ApplicationSettings AppSettings { get; set; }

    [Inject] private ModalService ModalService { get; set; }

    [Inject] private SpinnerService SpinnerService { get; set; }

    [Inject] private IServiceScopeFactory ScopeFactory { get; set; }

    [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

    #endregion

    /// <summary>
    /// Runs after every render, but the authorization check happens only on the first one.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (firstRender)
        {
            LogDebug("Start AdminSettings OnAfterRenderAsync");

            try
            {
                // The matching Hide in the finally block runs whether the check succeeds or
                // throws.
                SpinnerService.Show(GetTranslation("Message_Spinner_Loading"), 500);

                // Create a scope to access scoped services
                using (var scope = ScopeFactory.CreateScope())
                {
                    // Resolve the services from the scoped service provider
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();
                    var projectManager = scope.ServiceProvider.GetService<ProjectManager>();

                    // Get our claims
                    var authState = await AuthenticationStateTask;
                    // The user must have both Administration module view and global admin; if
                    // either is missing, an UnauthorizedAccessException goes to the catch below.
                    var claims = await svcSecurity.LoadClaims(authState.User);

                    // Make sure we have rights
                    if (!claims.HasModuleView(Modules.Administration) || !claims.HasGlobalAdmin())
                    { throw new UnauthorizedAccessException(); }

                    // Get the Tenants (no actual use for this other than checking authorization)
                    var viewTenants = await svcSecurity.GetAllTenantsAsync();
                }

                LogDebug("End AdminSettings OnAfterRenderAsync");
            }
            catch (Exception ex)
            {
                // Every failure ends here, including a failed authorization, so the page stays up
                // and the user gets the translated error message.
                LogError(ex, "AdminSettings initialization failed");

                SendError("Message_Error_InitializingTenants");
            }
            finally
            {
                // The null-conditional call allows for Dispose having already cleared
                // SpinnerService while the awaits were pending.
                SpinnerService?.Hide();
            }
        }

        StateHasChanged();
    }

    /// <summary>
    /// Built once per instance from all LogEventLevel values in declaration order (Verbose, Debug,
    /// Information, Warning, Error, Fatal); Text is the enum name and Value is the level itself.
    /// </summary>
    protected List<LogLevelItem> logLevels = Enum.GetValues(typeof(LogEventLevel))
                                                .Cast<LogEventLevel>()
                                                .Select(level => new LogLevelItem
                                                {
                                                    Text = level.ToString(),
                                                    Value = level
                                                })
                                                .ToList();

    protected class LogLevelItem
    {
        public string Text { get; set; }
        public LogEventLevel Value { get; set; }
    }

    protected void OnLogLevelChanged(LogEventLevel level)
    {
        // The level is handed over without any check here; its effect depends entirely on
        // ApplicationSettings.
        AppSettings.SetLogLevel(level);
    }

    internal void LogInformation(string messageTemplate, string Action, string Name)
    {
        string adminType = "Tenants";
        // The three named properties fill the bracketed prefix and the message is appended, so
        // ("Update Tenant X", "update", "X") logs "[Tenants update X] Update Tenant X".
        Serilog.Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, adminType, Action, Name);
    }

    // Control Dispose
    protected override void Dispose(bool disposing)
    {
        #region Dispose Pattern
        // Guards against a second Dispose call doing the teardown again.
        if (isDisposed)
        { return; }

        LogInfo("Dispose Tenants");
        base.Dispose(disposing);

        // On the non-disposing path only the base class is disposed, and the injected services are
        // left untouched.
        if (!disposing)
        { return; }
        #endregion

        ScopeFactory = null;

        // Close is called before the reference is dropped, because afterwards it can no longer be
        // reached.
        ModalService.Close();
        ModalService = null;

        SpinnerService?.Hide();
        SpinnerService = null;

        isDisposed = true;
    }
}
