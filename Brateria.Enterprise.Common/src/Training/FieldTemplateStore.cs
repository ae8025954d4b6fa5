namespace Brateria.Enterprise.Common.Training;

/// <summary>
/// Process-wide access to the field template store. The host selects the implementation at
/// start-up (TrainingStoreBootstrapper.Configure sets the SQL store); trainers and trainable
/// locators use Current without knowing which store serves them.
/// </summary>
public static class FieldTemplateStore
{
    private static IFieldTemplateStore _current;

    /// <summary>
    /// Throws until a provider is set, so training never runs silently without a store.
    /// </summary>
    public static IFieldTemplateStore Current =>
        _current ?? throw new InvalidOperationException(
            "No field template store is configured. Call FieldTemplateStore.SetProvider at start-up " +
            "(TrainingStoreBootstrapper.Configure with the Brateria connection string).");

    /// <summary>
    /// Replaces the active provider.
    /// </summary>
    public static void SetProvider(IFieldTemplateStore store)
    {
        _current = store ?? throw new ArgumentNullException(nameof(store));
    }
}
