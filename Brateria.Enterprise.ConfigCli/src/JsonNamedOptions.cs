using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace Brateria.Enterprise.ConfigCli;

/// <summary>
/// Shared settings of the JSON the command line writes on stdout.
/// </summary>
internal static class JsonNamedOptions
{
    /// <summary>
    /// Names and values keep their letters in every script (e.g. "Factuur", "Überweisung") instead
    /// of \u escapes; characters unsafe in JSON are still escaped.
    /// </summary>
    public static readonly JavaScriptEncoder Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
}
