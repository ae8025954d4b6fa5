namespace Brateria.Enterprise.ConfigCli;

/// <summary>
/// One changed element: where it is, what kind of secret and what was done; never the value.
/// </summary>
public sealed class ConfigSecretMigrationChange
{
    public string Action { get; set; } = "";
    public string Kind { get; set; } = "";
    public string XPath { get; set; } = "";
    public string Element { get; set; } = "";
    public string Parent { get; set; } = "";
    public string? Algorithm { get; set; }
}
