namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that learns from validated documents when training is activated.
/// </summary>
public interface ITrainable
{
    bool TrainingActivated { get; set; }

    /// <summary>
    /// Name of the field whose value identifies the training template of a document.
    /// </summary>
    string FieldTemplateId { get; set; }
}
