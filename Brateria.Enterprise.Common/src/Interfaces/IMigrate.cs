namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A configuration object whose values are updated by the rules of a migration file.
/// </summary>
public interface IMigrate
{
    void Migrate(ConfigMigration migration);
}
