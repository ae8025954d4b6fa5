namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Names the kind of value a settings class hands to ConfigMigration.Migrate. A migration item
/// whose search text is a bracketed name, e.g. "[LogFolder]", replaces every value migrated under
/// that name; ConfigMigration.LoadFromFile rejects bracketed names that are not members here.
/// Items match by name, never by number.
/// </summary>
public enum MigrationProperties
{
    None = 0,
    No = 1,
    Default = 2,
    Customized = 3,
    Decrypt = 4,
    DefaultFolder = 5,
    Directory = 6,
    ErrorImportFilterFromAddress = 7,
    FromAddress = 8,
    ImportedImportFilterFromAddress = 9,
    LogFolder = 10,
    MigrateEmail = 11,
    MigrateFolderPath = 12,
    MigrationPropertiesEmpty = 13,
    OutgoingFolder = 14,
    OutgoingMailErrorTo = 15,
    Path = 16,
    RelativePath = 17,
    Server = 18,
    StructureLogFolder = 19,
    Table = 20,
    UpperCase = 21,
    UserName = 22,
    ValidationSet = 23
}
