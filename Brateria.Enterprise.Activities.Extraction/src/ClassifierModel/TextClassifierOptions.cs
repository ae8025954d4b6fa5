namespace Brateria.Enterprise.ClassifierModel
{
    /// <summary>
    /// Options of the legacy (Python) BERT text classifier that TextClassifierFactory shares. No
    /// caller sets any yet.
    /// </summary>
    public class TextClassifierOptions
    {
    }
}
