namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A mail address with its display name.
/// </summary>
public interface IMailAddress
{
    string DisplayName { get; set; }

    string Address { get; set; }

    string User { get; set; }
}
