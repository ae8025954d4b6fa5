namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A data set (dictionary, local or relational database) that locators and rules look values up in.
/// </summary>
public interface IDatabase : ISettingsObject, IItemsCopyPaste
{
    string Description { get; set; }

    string ConnectionString { get; set; }

    DatabaseTypes DatabaseType { get; }
}
