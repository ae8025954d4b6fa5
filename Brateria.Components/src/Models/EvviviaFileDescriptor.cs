namespace Brateria.Components.Models;

/// <summary>
/// Metadata of one file the browser handed over, as the <c>evvivia-files.js</c> module reports it.
/// The file itself stays in the browser under <see cref="Handle"/> until released.
/// </summary>
/// <param name="Handle">The module's key of the file, passed back to <c>release</c>.</param>
/// <param name="Name">The file name.</param>
/// <param name="Size">The size in bytes.</param>
/// <param name="ContentType">The browser's MIME type, empty when unknown.</param>
public sealed record EvviviaFileDescriptor(string Handle, string Name, long Size, string ContentType);
