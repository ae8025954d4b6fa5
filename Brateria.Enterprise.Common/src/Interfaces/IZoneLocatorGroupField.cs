namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A zone that groups other zones.
/// </summary>
public interface IZoneLocatorGroupField : IZoneLocatorItem
{
}
