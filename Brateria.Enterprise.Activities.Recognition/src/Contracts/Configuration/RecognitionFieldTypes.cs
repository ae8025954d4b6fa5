namespace Brateria.Enterprise.Recognition.Contracts.Configuration
{
    /// <summary>
    /// How a hand- or machine-printed zone field is marked on the form (the ABBYY field marking
    /// types). Stored as an integer.
    /// </summary>
    public enum RecognitionFieldMarkingType
    {
        SimpleText = 0,
        UnderlinedText = 1,
        TextInFrame = 2,
        GreyBoxes = 3,
        CharBoxSeries = 4,
        CombInFrame = 5,
        PartitionedFrame = 6
    }

    /// <summary>
    /// The shape of a check mark zone (OMR). Stored as an integer.
    /// </summary>
    public enum RecognitionCheckmarkType
    {
        Square = 0,
        Circle = 1,
        Empty = 2
    }
}
