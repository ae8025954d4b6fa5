namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Enumerates the possible classifications of a return address's "Name" portion.
/// </summary>
internal enum MailPartTypes
{
    /// <summary>
    /// Could not classify the block (no comma, empty, or otherwise unusable).
    /// </summary>
    Unknown,

    /// <summary>
    /// Address-shaped block whose Name portion is a single person's name.
    /// </summary>
    SingleNameOnly,

    /// <summary>
    /// Address-shaped block whose Name portion carries exactly two person names.
    /// </summary>
    DoubleNameOnly,

    /// <summary>
    /// Address-shaped block whose Name portion carries three or more person names.
    /// </summary>
    MultiNameOnly,

    /// <summary>
    /// The Name portion is itself an inline address.
    /// </summary>
    AddressOnly,

    /// <summary>
    /// Mixed block: a single person name followed by an address.
    /// </summary>
    SingleNameAddress,

    /// <summary>
    /// Mixed block: two person names followed by an address.
    /// </summary>
    DoubleNameAddress,

    /// <summary>
    /// Mixed block: three or more person names followed by an address.
    /// </summary>
    MultiNameAddress,

    /// <summary>
    /// Mixed block: an address followed by a second address.
    /// </summary>
    DoubleAddress
}
