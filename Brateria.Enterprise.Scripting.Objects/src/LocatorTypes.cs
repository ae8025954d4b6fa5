namespace Brateria.Enterprise.Scripting.Objects
{
    /// <summary>
    /// Values are explicit, so reordering members does not renumber them.
    /// </summary>
    public enum LocatorTypes
    {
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
        /// <summary>
        /// No member has the value 14; SignatureLocator follows MailHeader at 15.
        /// </summary>
        SignatureLocator = 15,
        ContentMatch = 16,
        SelectionList = 17,
        SelectionListModel = 18,
        OnnxClassifier = 19,

        // Names SCLocator uses: each means the member it is set to. The names with a number of their own
        // are locator kinds no locator here reports, so their cases never match.
        TextSearchNegative = 20,
        Line = 21,
        CustomMultiClassifier = 22,
        CustomSingleClassifier = 23,
        CustomSingleSklSvmClassifier = 24
    }
}
