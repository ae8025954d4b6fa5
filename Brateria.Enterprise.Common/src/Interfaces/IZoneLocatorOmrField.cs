namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A zone read as an OMR (check box) field.
/// </summary>
public interface IZoneLocatorOmrField : IZoneLocatorItem
{
}
