/*
 * Lets a user pick a report template for a given context, fill in its typed parameters and
 * download the rendered result as an Excel or PDF file. When the context parameter changes,
 * OnParametersSet loads the catalog, LoadReports selects the first report, and LoadParameters
 * wraps each parameter definition in an input object. BuildRenderTree draws one editor per visible
 * parameter. Each editor writes its value back into its input object, and the number editors
 * record invalid text in _invalidParameters. CanRun enables the download buttons, and
 * RunReportAsync sends every parameter, hidden ones included, to the execution service and streams
 * the bytes to the browser.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaNumberInput;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Enterprise.Portal.Data.Reporting;
using Brateria.Enterprise.Portal.Resources.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared.Components;
using Brateria.Components.Styles;

namespace Brateria.Enterprise.Portal.Pages.Reporting;

[Authorize]
public class DynamicReportRunner : ComponentBase
{
    [Parameter]
    public string? Title { get; set; }

    /// <summary>
    /// Compared with LoadedContext using == on each parameter set. A different value reloads the
    /// templates and throws away any values already entered.
    /// </summary>
    [Parameter]
    public DynamicReportContext ReportContext { get; set; }

    /// <summary>
    /// Receives only the exception message from a failed run, and is invoked only when a handler is
    /// bound.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnError { get; set; }

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private SpinnerService SpinnerService { get; set; } = default!;

    [Inject]
    private IReportExecutionService ReportExecutionService { get; set; } = default!;

    [Inject]
    private IReportCatalogService ReportCatalogService { get; set; } = default!;

    [Inject]
    private IStringLocalizer<ReportingGeneral> L { get; set; } = default!;

    private List<DynamicReportListItem> Reports { get; set; } = new();

    private List<DynamicReportParameterInput> Parameters { get; set; } = new();

    private string SelectedReportId { get; set; } = string.Empty;

    /// <summary>
    /// Names of parameters whose number editor currently holds unparseable input. Any entry
    /// disables running. Entries are keyed by name, so two parameters with the same name share one
    /// entry.
    /// </summary>
    private readonly HashSet<string> _invalidParameters = new();

    /// <summary>
    /// The context the current Reports list was built from. It stops a parent re-render that passes
    /// the same context from resetting the user's inputs.
    /// </summary>
    private DynamicReportContext? LoadedContext { get; set; }

    /// <summary>
    /// Recomputed on each access. Parameters with Visible false get no editor but are still sent in
    /// the execution request.
    /// </summary>
    private List<DynamicReportParameterInput> VisibleParameters => Parameters
        .Where(parameter => parameter.Definition.Visible)
        .ToList();

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff can match frames across renders. The loop
    /// reuses 23–31 for every parameter, which the renderer accepts inside loops.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dynamic-report-runner");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "outer dynamic-report-toolbar");

        if (!string.IsNullOrWhiteSpace(Title))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "title");
            builder.AddContent(6, Title);
            builder.CloseElement();
        }

        // The template selector and download buttons appear only when the catalog returned at
        // least one report.
        if (Reports.Count > 0)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "dynamic-report-field dynamic-report-template");
            builder.OpenComponent<EvviviaField>(9);
            builder.AddComponentParameter(10, "Label", L["Template"].Value);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderTemplateSelect);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(12, "\n");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "dynamic-report-downloads");
            // Sequences 15 and 17 each open a region inside RenderDownloadButton, so the button's
            // own numbers 0–4 cannot clash with this method's numbers.
            RenderDownloadButton(builder, 15, L["DownloadExcel"].Value, DynamicReportExportFormat.Excel, EvviviaVariant.Secondary);
            builder.AddMarkupContent(16, "\n");
            RenderDownloadButton(builder, 17, L["DownloadPdf"].Value, DynamicReportExportFormat.Pdf, EvviviaVariant.Primary);
            builder.CloseElement();
        }

        builder.CloseElement();

        if (Reports.Count == 0)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "dynamic-report-warning");
            builder.AddContent(20, L["NoReportsAvailable"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "dynamic-report-form");

            foreach (var parameter in VisibleParameters)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "dynamic-report-field");

                builder.OpenComponent<EvviviaField>(25);
                // Only a single-value Boolean gets the inline layout class. Every other field
                // passes null.
                builder.AddComponentParameter(26, "Class",
                    !parameter.MultiValue && parameter.Type == DynamicReportParameterType.Boolean ? "portal-inline-field" : null);
                builder.AddComponentParameter(27, "Label", parameter.Label);
                // The lambda captures the loop variable, which is fresh on each iteration, so
                // every editor is bound to its own parameter.
                builder.AddAttribute(28, "ChildContent", (RenderFragment)(editorBuilder => RenderParameterEditor(editorBuilder, parameter)));
                builder.CloseComponent();

                // The message appears whenever the parameter reports a missing required value,
                // including before the user has typed anything.
                if (parameter.IsMissingRequired())
                {
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "dynamic-report-validation");
                    builder.AddContent(31, L["ReportParameterRequired"].Value);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderTemplateSelect(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EvviviaSelect<string>>(0);
        builder.AddComponentParameter(1, "Value", SelectedReportId);
        // Changing the template reloads the parameter list, so values typed for the previous
        // template are lost.
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, OnReportChangedAsync));
        // Options use the report Id as the value and DisplayName as the visible text.
        builder.AddComponentParameter(3, "Options",
            PortalOptions.From<DynamicReportListItem, string>(Reports, item => item.Id, item => item.DisplayName));
        builder.AddComponentParameter(4, "Placeholder", "...");
        builder.CloseComponent();
    }

    private void RenderDownloadButton(RenderTreeBuilder builder, int sequence, string text, DynamicReportExportFormat exportFormat, EvviviaVariant variant)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<EvviviaButton>(0);
        builder.AddComponentParameter(1, "ButtonText", text);
        builder.AddComponentParameter(2, "OnButtonClick", EventCallback.Factory.Create(this, () => RunReportAsync(exportFormat)));
        builder.AddComponentParameter(3, "Variant", variant);
        // Disabled reflects CanRun at render time. The callbacks are created with this component
        // as receiver, so each edit re-renders it and refreshes the flag.
        builder.AddComponentParameter(4, "Disabled", !CanRun);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderParameterEditor(RenderTreeBuilder builder, DynamicReportParameterInput parameter)
    {
        // A multi-value parameter is always edited as one free-text value, whatever its declared
        // type.
        if (parameter.MultiValue)
        {
            RenderTextInput(builder, parameter);
            return;
        }

        switch (parameter.Type)
        {
            case DynamicReportParameterType.Integer:
                // Each branch uses its own sequence range (10, 20, 30, 40, 50), so the editors of
                // different types never share frame numbers.
                builder.OpenComponent<EvviviaNumberInput<int?>>(10);
                // Only the number editors report validity. Date, checkbox and text editors never
                // add entries to _invalidParameters.
                builder.AddComponentParameter(11, "InvalidChanged", EventCallback.Factory.Create<bool>(this, invalid => SetInvalid(parameter.Name, invalid)));
                builder.AddComponentParameter(12, "Step", (decimal?)1);
                builder.AddComponentParameter(13, "Value", parameter.IntegerValue);
                builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => parameter.IntegerValue = value));
                builder.CloseComponent();
                break;

            case DynamicReportParameterType.Float:
                builder.OpenComponent<EvviviaNumberInput<double?>>(20);
                builder.AddComponentParameter(21, "InvalidChanged", EventCallback.Factory.Create<bool>(this, invalid => SetInvalid(parameter.Name, invalid)));
                builder.AddComponentParameter(22, "Value", parameter.FloatValue);
                builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<double?>(this, value => parameter.FloatValue = value));
                builder.CloseComponent();
                break;

            case DynamicReportParameterType.DateTime:
                builder.OpenComponent<PortalDateInput>(30);
                builder.AddComponentParameter(31, "Width", "100%");
                builder.AddComponentParameter(32, "Value", parameter.DateTimeValue);
                builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => parameter.DateTimeValue = value));
                builder.CloseComponent();
                break;

            case DynamicReportParameterType.Boolean:
                builder.OpenComponent<EvviviaCheckbox>(40);
                builder.AddComponentParameter(41, "Value", parameter.BooleanValue);
                builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => parameter.BooleanValue = value));
                builder.CloseComponent();
                break;

            // String parameters, and any type not listed above, fall back to a text box.
            default:
                RenderTextInput(builder, parameter);
                break;
        }
    }

    private void RenderTextInput(RenderTreeBuilder builder, DynamicReportParameterInput parameter)
    {
        builder.OpenComponent<EvviviaTextInput>(50);
        // Updates on every keystroke rather than on blur, so the required-field message and the
        // button state follow the typing.
        builder.AddComponentParameter(51, "UpdateOn", EvviviaUpdateOn.Input);
        builder.AddComponentParameter(52, "Value", parameter.TextValue);
        builder.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<string>(this, value => parameter.TextValue = value));
        builder.CloseComponent();
    }

    /// <summary>
    /// HashSet add and remove are idempotent, so repeated notifications with the same state leave
    /// the set unchanged.
    /// </summary>
    private void SetInvalid(string name, bool invalid)
    {
        if (invalid)
        {
            _invalidParameters.Add(name);
        }
        else
        {
            _invalidParameters.Remove(name);
        }
    }

    /// <summary>
    /// For example, one Integer field holding invalid text leaves Count at 1, so CanRun is false
    /// even if every required value is filled.
    /// </summary>
    private bool CanRun => _invalidParameters.Count == 0 &&
                           !string.IsNullOrWhiteSpace(SelectedReportId) &&
                           Parameters.All(parameter => !parameter.IsMissingRequired());

    protected override void OnParametersSet()
    {
        // The same context means the lists are already built for it.
        if (LoadedContext == ReportContext)
        {
            return;
        }

        LoadedContext = ReportContext;
        LoadReports();
    }

    private void LoadReports()
    {
        Reports = ReportCatalogService.GetReports(ReportContext).ToList();
        // The first report becomes the default. With an empty catalog the id is empty, and
        // LoadParameters leaves no parameters.
        SelectedReportId = Reports.FirstOrDefault()?.Id ?? string.Empty;
        LoadParameters();
    }

    /// <summary>
    /// The work is synchronous. It returns a completed task only to fit the string callback
    /// signature.
    /// </summary>
    private Task OnReportChangedAsync(string reportId)
    {
        SelectedReportId = reportId;
        LoadParameters();
        return Task.CompletedTask;
    }

    private void LoadParameters()
    {
        // Stale invalid flags from the previous template are cleared first, so they cannot block
        // the new one.
        _invalidParameters.Clear();
        Parameters = new List<DynamicReportParameterInput>();

        if (string.IsNullOrWhiteSpace(SelectedReportId))
        {
            return;
        }

        var definition = ReportCatalogService.GetReportDefinition(ReportContext, SelectedReportId);
        // An unknown report id leaves the parameter list empty.
        if (definition == null)
        {
            return;
        }

        Parameters = definition.Parameters
            .Select(parameter => new DynamicReportParameterInput(parameter))
            .ToList();
    }

    private async Task RunReportAsync(DynamicReportExportFormat exportFormat)
    {
        // Re-checked at click time because the Disabled flag only reflects the last render.
        if (!CanRun)
        {
            return;
        }

        try
        {
            SpinnerService.Show(L["Run"], 500);

            // Every parameter, hidden ones included, is converted with ToReportValue and sent by
            // name. The call runs synchronously, while the spinner is showing.
            var result = ReportExecutionService.RenderReport(new DynamicReportExecutionRequest
            {
                Context = ReportContext,
                ReportId = SelectedReportId,
                ExportFormat = exportFormat,
                Parameters = Parameters.Select(parameter => new DynamicReportParameterValue(parameter.Name, parameter.ToReportValue())).ToList()
            });

            // The rendered bytes are wrapped in a stream reference so that browser-side script can
            // read them as a stream. Both objects are disposed once the JS call returns.
            await using var stream = new MemoryStream(result.DocumentBytes);
            using var streamRef = new DotNetStreamReference(stream: stream);
            // Calls a browser-side function by name, passing the server-chosen file name and the
            // stream.
            await JSRuntime.InvokeVoidAsync("downloadFileFromStream", result.FileName, streamRef);
        }
        catch (Exception ex)
        {
            // With no handler bound, the exception is caught and nothing further happens.
            if (OnError.HasDelegate)
            {
                await OnError.InvokeAsync(ex.Message);
            }
        }
        finally
        {
            // Runs after success and after failure, so the spinner is always hidden once the
            // attempt ends.
            SpinnerService.Hide();
        }
    }
}
