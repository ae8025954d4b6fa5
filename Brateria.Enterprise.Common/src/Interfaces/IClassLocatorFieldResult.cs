namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A class result that also carries named field values.
/// </summary>
public interface IClassLocatorFieldResult : IClassLocatorResult
{
    string GetValue(string name);
}
