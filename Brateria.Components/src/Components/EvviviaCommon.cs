using Brateria.Components.Styles;

namespace Brateria.Components.Components;

internal static class EvviviaInputClass
{
    /// The input box's class list, with the light and read-only modifiers when requested.
    public static string Box(bool light = false, bool readOnly = false) =>
        string.Join(" ", new[] { "evvivia-input", light ? "evvivia-input--light" : null, readOnly ? "evvivia-input--readonly" : null }
            .Where(className => className is not null));
}

/// Hands out the change callback only when the attribute matches the update mode; otherwise the
/// callback is empty.
internal static class EvviviaUpdateOnHandlers
{
    /// <summary>
    /// A default EventCallback has no delegate, so an event wired to it commits nothing. Only the
    /// attribute that equals the mode ever commits.
    /// </summary>
    public static Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.ChangeEventArgs> Live(
        EvviviaUpdateOn attribute,
        EvviviaUpdateOn mode,
        object receiver,
        System.Func<Microsoft.AspNetCore.Components.ChangeEventArgs, System.Threading.Tasks.Task> commit) =>
        attribute == mode
            ? Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(receiver, commit)
            : default;
}

/// Resets a select's incremental search when the user pauses.
internal sealed class EvviviaTypeAhead
{
    private static readonly TimeSpan Window = TimeSpan.FromMilliseconds(700);
    private string _buffer = string.Empty;
    /// <summary>
    /// MinValue makes the first key always start a fresh buffer.
    /// </summary>
    private DateTime _at = DateTime.MinValue;

    /// Only a single printable character takes part in the incremental search.
    public static bool IsSearchKey(string key) => key.Length == 1 && !char.IsControl(key[0]);

    public string Append(string key)
    {
        var now = DateTime.UtcNow;
        // A gap over 700 ms starts over. "a" then "b" 300 ms later gives "ab"; "b" 800 ms later
        // gives "b". UtcNow keeps local clock changes from skewing the gap.
        _buffer = now - _at > Window ? key : _buffer + key;
        _at = now;
        return _buffer;
    }
}
