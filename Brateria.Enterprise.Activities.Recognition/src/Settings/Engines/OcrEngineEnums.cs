using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// The ABBYY predefined processing profiles, stored under their names.
    /// </summary>
    public enum AbbyyProfiles
    {
        DocumentConversion_Accuracy = 0,
        DocumentConversion_Speed = 1,
        DocumentArchiving_Accuracy = 2,
        DocumentArchiving_Speed = 3,
        BookArchiving_Accuracy = 4,
        BookArchiving_Speed = 5,
        TextExtraction_Accuracy = 6,
        TextExtraction_Speed = 7,
        FieldLevelRecognition = 8,
        BarcodeRecognition_Accuracy = 9,
        BarcodeRecognition_Speed = 10,
        EngineeringDrawingsProcessing = 11
    }

    /// <summary>
    /// Recognition languages, stored under their names (the names the ABBYY engine uses).
    /// </summary>
    public enum OcrLanguages
    {
        Dutch = 0,
        English = 1,
        German = 2,
        French = 3,
        Spanish = 4,
        Italian = 5,
        Portuguese = 6,
        Danish = 7,
        Swedish = 8,
        Norwegian = 9,
        Finnish = 10,
        Polish = 11
    }

    /// <summary>
    /// How words are separated: by the engine alone, or also at the characters of
    /// WordSepExcludedChars. Stored as an integer.
    /// </summary>
    public enum WordSepLogic
    {
        [Description("Engine default")]
        Default = 0,
        [Description("Exclude characters")]
        ExcludeCharacters = 1
    }

    /// <summary>
    /// Whether the text a page already holds is taken instead of recognising the page. Stored as an
    /// integer.
    /// </summary>
    public enum PreferExistingTextLogic
    {
        [Description("Always recognise")]
        Never = 0,
        [Description("Existing text where a page has it")]
        WhenPresent = 1
    }

    /// <summary>
    /// Barcode reading quality; HighPerformance reads faster and gives up on harder barcodes.
    /// Stored as an integer.
    /// </summary>
    public enum BarcodeQualities
    {
        [Description("Normal quality")]
        NormalQuality = 0,
        [Description("High performance")]
        HighPerformance = 1,
        [Description("High quality")]
        HighQuality = 2,
        [Description("Maximal number of barcodes")]
        MaxBarCodes = 3
    }
}
