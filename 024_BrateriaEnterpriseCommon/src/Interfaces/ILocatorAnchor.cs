namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// An anchor text a locator positions its search by. Callers hold anchors through this type
/// only; they read no members through it.
/// </summary>
public interface ILocatorAnchor
{
}
