namespace Brateria.Enterprise.Common.Training;

/// <summary>
/// Store of learned field zones per document template. A template is identified by the trainable
/// locator and the template string its template locator found; its fields by their field id.
/// </summary>
public interface IFieldTemplateStore
{
    /// <summary>
    /// Id of the template, or null when the locator has not been trained on it.
    /// </summary>
    int? FindTemplate(Guid locatorId, string templateString);

    /// <summary>
    /// The stored zone, or null when the field has none.
    /// </summary>
    StoredFieldZone ReadFieldZone(int templateId, Guid fieldId);

    int GetOrCreateTemplate(Guid projectId, Guid locatorId, string templateString);

    /// <summary>
    /// Null when the field has no stored zone, so it can be told apart from a counter of 0.
    /// </summary>
    int? GetFieldChangedCounter(int templateId, Guid fieldId);

    /// <summary>
    /// Creates or overwrites the field's zone and clears its pending-change mark.
    /// </summary>
    void WriteFieldZone(int templateId, Guid fieldId, string fieldName, StoredFieldZone zone);

    void MarkFieldPendingChange(int templateId, Guid fieldId);

    void DeleteField(int templateId, Guid fieldId);
}
