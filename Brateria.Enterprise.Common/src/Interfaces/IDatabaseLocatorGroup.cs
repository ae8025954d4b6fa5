namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A group of database locator fields that must be found together.
/// </summary>
public interface IDatabaseLocatorGroup
{
    int Index { get; set; }

    string Name { get; set; }

    int DistanceX { get; set; }

    int DistanceY { get; set; }

    int MinFieldsFound { get; set; }
}
