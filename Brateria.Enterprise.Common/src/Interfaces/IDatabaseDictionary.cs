namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A dictionary data set (a list of values).
/// </summary>
public interface IDatabaseDictionary : IDatabase
{
}
