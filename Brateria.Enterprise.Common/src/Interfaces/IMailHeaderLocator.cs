namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that reads the addresses and names of a mail header.
/// </summary>
public interface IMailHeaderLocator : ILocator
{
}
