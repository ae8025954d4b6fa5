using Microsoft.AspNetCore.Components;
using Brateria.Components.Components.Icons;
using Brateria.Components.Interop;
using Brateria.Components.Models;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaFilePicker;

/// <summary>
/// A button that opens the system file dialog and reports the descriptors of the chosen files.
/// </summary>
/// <remarks>
/// The native input is visually hidden but stays in the tree; the button opens its dialog.
/// </remarks>
public partial class EvviviaFilePicker
{
    /// <summary>
    /// Bound on render; OpenAsync only runs from a button click, so it is set by then.
    /// </summary>
    private ElementReference _input;

    [Inject]
    private EvviviaFilesInterop Interop { get; set; } = default!;

    /// <summary>
    /// Visual style passed through to the button.
    /// </summary>
    [Parameter] public EvviviaVariant Variant { get; set; }

    /// <summary>
    /// Text of the trigger button.
    /// </summary>
    [Parameter] public string ButtonText { get; set; } = "Bestanden kiezen";

    /// <summary>
    /// Icon rendered at the start of the button.
    /// </summary>
    [Parameter] public EvviviaIcon? Icon { get; set; } = EvviviaIcons.Upload;

    /// <summary>
    /// Button size.
    /// </summary>
    [Parameter] public Size Size { get; set; } = Size.Medium;

    /// <summary>
    /// Maps onto the native <c>accept</c> filter, for example <c>"application/pdf"</c> or
    /// <c>".pdf"</c>.
    /// </summary>
    [Parameter] public string? Accept { get; set; }

    /// <summary>
    /// Lets the dialog select more than one file. On by default.
    /// </summary>
    [Parameter] public bool Multiple { get; set; } = true;

    /// <summary>
    /// The most files taken from one selection. <c>null</c> means no local cap.
    /// </summary>
    [Parameter] public int? MaxFiles { get; set; }

    /// <summary>
    /// Shows the progress indicator on the button and blocks it against repeat clicks, for example
    /// while a batch is being validated.
    /// </summary>
    [Parameter] public bool IsLoading { get; set; }

    /// <summary>
    /// Blocks the dialog and passes through to the button.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Raised once per selection that holds at least one file, even when <see cref="MaxFiles"/> cut
    /// the batch short, which the event arguments flag. Never raised for a dismissed dialog.
    /// </summary>
    [Parameter] public EventCallback<EvviviaFilesSelectedEventArgs> OnFilesSelected { get; set; }

    /// <summary>
    /// Additional CSS classes appended to the root element.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Blank extra classes are dropped, so the attribute never gets a stray space.
    /// </summary>
    private string CssClass =>
        string.Join(" ", new[] { "evvivia-filepicker", Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    private Task OpenAsync()
    {
        // Checked here as well, so a disabled picker never asks the script to open the dialog.
        return Disabled ? Task.CompletedTask : Interop.OpenPickerAsync(_input);
    }

    private async Task SelectedAsync()
    {
        // The cap goes to the script with the input, and the returned arguments carry the
        // truncation flag for the consumer.
        EvviviaFilesSelectedEventArgs? chosen = await Interop.RegisterAsync(_input, MaxFiles);

        // A dismissed dialog and a selection whose every file was rejected both leave this silent,
        // so the caller keeps no branch for either.
        if (chosen is null || chosen.Files.Count == 0)
        {
            return;
        }

        // One invocation carries the whole batch, however many files were chosen.
        await OnFilesSelected.InvokeAsync(chosen);
    }
}
