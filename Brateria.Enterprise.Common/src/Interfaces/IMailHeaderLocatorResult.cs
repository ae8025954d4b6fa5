namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A mail address found in a mail header with the parts of the name beside it.
/// </summary>
public interface IMailHeaderLocatorResult
{
    IAlternative MailAddress { get; set; }

    IAlternative NamePart1 { get; set; }

    IAlternative NamePart2 { get; set; }

    IAlternative NamePart3 { get; set; }

    IAlternative NamePart4 { get; set; }

    IAlternative NamePart5 { get; set; }
}
