using System.Collections.Generic;

namespace Brateria.Enterprise.ConfigCli;

/// <summary>
/// What one secret migration did (or, in a dry run, would do); serialized as the command's JSON and report file.
/// </summary>
public sealed class ConfigSecretMigrationReport
{
    public string Input { get; set; } = "";
    public string Output { get; set; } = "";
    public bool DryRun { get; set; }
    public bool Saved { get; set; }
    public string? Backup { get; set; }
    public int PlainPathValuesConverted { get; set; }
    public int PlainPathValuesAlreadyPlaintext { get; set; }
    public int PlainPathValuesUnreadable { get; set; }
    public int SensitiveValuesEncrypted { get; set; }
    public int SensitiveValuesRedacted { get; set; }
    public int SensitiveValuesUnreadable { get; set; }
    public int EmptyValuesSkipped { get; set; }
    public List<ConfigSecretMigrationChange> Changes { get; } = new();
}
