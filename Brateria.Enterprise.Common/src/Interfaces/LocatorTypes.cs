namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Kind of a locator. Numbers and first names as in the script-facing copy in
/// Brateria.Enterprise.Scripting.Objects (14 is unused). None and FileType are the designer's "no
/// locator" choices of a rule pattern.
/// </summary>
public enum LocatorTypes
{
    FileType = -2,
    None = -1,
    BarcodeLocator = 0,
    FormatLocator = 1,
    TableLocator = 2,
    ZoneLocator = 3,
    DatabaseLocator = 4,
    ScriptLocator = 5,
    ComboLocator = 6,
    AmountLocator = 7,
    TrainableLocator = 8,
    FunctionFileLocator = 9,
    Classifier = 10,
    Nlp = 11,
    PersonLocator = 12,
    MailHeader = 13,
    SignatureLocator = 15,
    ContentMatch = 16,
    SelectionList = 17,
    SelectionListModel = 18,
    OnnxClassifier = 19
}
