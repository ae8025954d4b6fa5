namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Kind of a locator. Numbers and first names as in the script-facing copy in
/// Brateria.Enterprise.Scripting.Objects (14 is unused). The other names are those the locators,
/// the extraction code and the designer use for the same kind; ToString of a shared number may
/// give any of its names. None and FileType are the designer's "no locator" choices of a rule
/// pattern.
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
    OnnxClassifier = 19,

    Barcode = BarcodeLocator,
    Format = FormatLocator,
    Pattern = FormatLocator,
    SearchRegex = FormatLocator,
    Regex = FormatLocator,
    RegularExpLocator = FormatLocator,
    SimpleTextLocator = FormatLocator,
    WordLocator = FormatLocator,
    SimplePDFFormat = FormatLocator,
    TextActivity = FormatLocator,
    Table = TableLocator,
    Zone = ZoneLocator,
    Region = ZoneLocator,
    Database = DatabaseLocator,
    Script = ScriptLocator,
    Combo = ComboLocator,
    Invoice = AmountLocator,
    InvoiceLocator = AmountLocator,
    Trainable = TrainableLocator,
    TemplateMatching = TrainableLocator,
    FunctionFile = FunctionFileLocator,
    FunctionPointer = FunctionFileLocator,
    Class = Classifier,
    ClassLocator = Classifier,
    ClassificationFormsLocator = Classifier,
    ImageDescriptor = Classifier,
    NLP = Nlp,
    NlpLocator = Nlp,
    Person = PersonLocator,
    Mailheader = MailHeader,
    MailHeaderLocator = MailHeader,
    Signature = SignatureLocator,
    Classification = SelectionListModel
}
