namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// What a Recognition activity does with the documents of a batch.
    /// </summary>
    public enum RecognitionLogic
    {
        Custom,
        Classification,
        Anonymize,
    }
}
