namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A zone read as text.
/// </summary>
public interface IZoneLocatorTextField : IZoneLocatorItem
{
}
