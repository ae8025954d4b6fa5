using System.Collections.Generic;

namespace Brateria.Components.Models;

/// <summary>
/// Event arguments for <c>OnSelect</c> on the drop zone and for
/// <c>OnOpenPickerResult</c> on the picker trigger. The
/// <see cref="Files"/> field carries the <see cref="EvviviaFileDescriptor"/>
/// metadata built from the selected files.
///
/// When the browser handed over more files than the per-attempt
/// limit allows, the JS layer truncates the list and
/// sets <see cref="Truncated"/> to <c>true</c>.
/// </summary>
/// <param name="Files">
/// The accepted file descriptors.
/// </param>
/// <param name="Truncated">
/// <c>true</c> when the browser provided more files than
/// <c>maxFiles</c> allowed and the JS layer truncated the list to
/// the configured cap.
/// </param>
public sealed record EvviviaFilesSelectedEventArgs(
    IReadOnlyList<EvviviaFileDescriptor> Files,
    bool Truncated);
