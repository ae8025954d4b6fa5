namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A database whose rows are loaded into memory (local or relational database).
/// </summary>
public interface IDatabaseLocal : IDatabase
{
}
