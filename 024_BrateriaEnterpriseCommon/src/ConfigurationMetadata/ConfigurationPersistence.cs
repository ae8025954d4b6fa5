namespace Brateria.Enterprise.Common.ConfigurationMetadata;

/// <summary>
/// Auto is 0, so an unassigned field of this type reads as Auto.
/// </summary>
public enum ConfigurationPersistence
{
    Auto = 0,
    Persisted = 1,
    Runtime = 2,
    /// <summary>
    /// Names callers use for the values above: Unknown is "no answer from the metadata",
    /// Persistent and XmlAttribute are stored, None and Omitted are not stored.
    /// </summary>
    Unknown = Auto,
    Persistent = Persisted,
    XmlAttribute = Persisted,
    None = Runtime,
    Omitted = Runtime
}
