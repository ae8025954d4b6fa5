/*
 * Declares the OCR language, recognition profile and zone colour choices; members carry default
 * values numbered from zero in declaration order.
 */
namespace Brateria.Enterprise.Activities.Redaction.Settings;

public enum RedactionOcrLanguage
{
    nld,
    eng,
    deu,
    fra
}

public enum RedactionAbbyyProfile
{
    Default,
    DocumentConversion_Accuracy,
    DocumentConversion_Speed,
    DocumentArchiving_Accuracy,
    DocumentArchiving_Speed,
    BookArchiving_Accuracy,
    BookArchiving_Speed,
    TextExtraction_Accuracy,
    TextExtraction_Speed,
    FieldLevelRecognition,
    EngineeringDrawingsProcessing
}

public enum RedactionZoneColor
{
    Black,
    Blue,
    Green,
    Grey,
    Orange,
    Red,
    Yellow,
    White,
    None,
    /// <summary>
    /// Because None comes before it, DarkGrey has value 9.
    /// </summary>
    DarkGrey
}
