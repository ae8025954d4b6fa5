/*
 * Shared base for Blazor pages. The non-generic part wraps Serilog logging, keeps a
 * settings-dialog flag and reports the current UI culture name, and fixes the dispose pattern so
 * Dispose() runs the abstract Dispose(bool). The generic part adds a string localizer keyed on
 * TLocalize. Its message helpers translate a resource key, optionally format it and show it as a
 * toast. It also turns a typed filter string into a Contains rule for a grid filter cell, and
 * builds help file paths per culture. Disposal clears toasts and drops the localizer, after which
 * the message helpers return without showing anything.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.ValidationPreview.Shared;
using Brateria.Enterprise.ValidationPreview.Services;
using Serilog;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Common;
using Telerik.DataSource;

namespace Brateria.Enterprise.ValidationPreview.Pages;

public abstract class CompBase : BaseComponent, IDisposable
{
    protected bool isDisposed;
    [Inject] protected ToastService Toaster { get; set; } = null!;
    [Inject] private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
    /// <summary>
    /// Filled only by an ancestor that cascades a value under the name "TheMainLayout".
    /// </summary>
    [CascadingParameter(Name = "TheMainLayout")] protected MainLayout MainLayout { get; set; } = null!;

    #region logging
    /// <summary>
    /// A null message becomes an empty template, so Serilog always receives a string.
    /// </summary>
    internal virtual void LogInfo(string message, string[] parameters) { Log.Information(message ?? "", parameters); }
    internal virtual void LogInfo(string message) { Log.Information(message ?? ""); }

    internal virtual void LogDebug(string message, string[] parameters) { Log.Debug(message ?? "", parameters); }
    internal virtual void LogError(Exception ex, string message, string[] parameters) { Log.Error(ex, message ?? "", parameters); }
    #endregion logging
    internal protected virtual void TogglePageSettingsDialog() => IsSettingsVisible = !IsSettingsVisible;

    internal protected bool IsSettingsVisible { get; set; }
    public string GetCulture() => CultureInfo.CurrentUICulture.Name ?? "";

    public override void Dispose()
    {
        // Always runs the managed cleanup path; suppressing finalization means no finalizer later
        // calls Dispose(false).
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected abstract void Dispose(bool disposing);
}

public class CompBase<TLocalize> : CompBase where TLocalize : BaseComponent
{
    [Inject] internal IStringLocalizer<TLocalize> Localize { get; set; } = null!;

    #region notifications
    /// <summary>
    /// Example: for key "Msg_Saved" whose resource reads "{0} saved", parameters ["3"] show "3
    /// saved". The title is translated only when it is not blank and is otherwise empty.
    /// </summary>
    internal protected virtual void SendMessage(string message, string[]? parameters = default, string title = "")
    {
        // Localize is set to null by Dispose, so messages sent after disposal are dropped here.
        if (Localize == null)
            return;
        string t = Localize[message];
        if (parameters != null) t = string.Format(t, parameters);

        var tt = "";
        if (!string.IsNullOrWhiteSpace(title)) tt = Localize[title];
        Toaster.ShowSuccess(t, tt);
    }
    /// <summary>
    /// Works like SendMessage but raises an error toast instead of a success toast.
    /// </summary>
    internal protected virtual void SendError(string message, string[]? parameters = default, string title = "")
    {
        if (Localize == null)
            return;
        string t = Localize[message];
        if (parameters != null) t = string.Format(t, parameters);

        var tt = "";
        if (!string.IsNullOrWhiteSpace(title)) tt = Localize[title];
        Toaster.ShowError(t, tt);
    }
    #endregion notifications

    #region filtering   
    /// <summary>
    /// Must be set before FilterValString changes, because SetupFilterRule reads it.
    /// </summary>
    internal protected FilterCellTemplateContext theFilterContext { get; set; }

    private string _filterValString = "";
    public string FilterValString
    {
        get { return _filterValString; }
        set
        {
            // The comparison ignores case, so changing "abc" to "ABC" does not refilter, while a
            // null value always takes this branch.
            if (value == null || !value.Equals(FilterValString, StringComparison.InvariantCultureIgnoreCase))
            {
                _filterValString = value;
                SetupFilterRule();
            }
        }
    }
    /// <summary>
    /// Puts the text into the first descriptor of the cell's filter with a Contains operator, then
    /// asks the grid to apply it. Slot 0 must hold a FilterDescriptor.
    /// </summary>
    protected async Task SetupFilterRule()
    {
        var fd = theFilterContext.FilterDescriptor.FilterDescriptors[0] as FilterDescriptor;
        fd.Value = FilterValString;
        fd.Operator = FilterOperator.Contains;
        await theFilterContext.FilterAsync();
    }
    #endregion filtering

    #region locale messages
    protected virtual string GetTranslation(string text)
    {
        return Localize[text]!;
    }

    /// <summary>
    /// The language comes from defaultLanguage, then the UI culture name, then "en". Example:
    /// module "Batch" under culture "de-DE" gives "helpfiles/Batch/de-DE/index.html".
    /// </summary>
    protected string GetHelpfileLocation(string moduleName, string defaultLanguage = "")
    {
        string result = "";

        try
        {
            string language = defaultLanguage;
            if (string.IsNullOrEmpty(defaultLanguage))
                language = GetCulture();
            if (string.IsNullOrEmpty(language))
                language = "en";

            result = $"helpfiles/{moduleName}/{language}/index.html";
        }
        catch (Exception ex)
        {
            SendMessage("Message_Error_HelpFileNotFound", [result]);
        }
        return result;
    }
    #endregion locale messages

    protected override void Dispose(bool disposing)
    {
        if (isDisposed)
            return;

        // Managed references are released only on the Dispose() path, not from a finalizer.
        if (disposing)
        {
            Toaster.Clear();
            Localize = null!;
            MainLayout = null!;
        }
    }
}
