/*
 * Bundles an item of any type with a group key and optional script template.
 */
namespace Brateria.Enterprise.Core.Configuration
{
    /// <summary>
    /// ScriptTemplate is null when omitted.
    /// </summary>
    public sealed record ConfigurationCreationResult<T>(T Item, string GroupKey, ConfigurationScriptTemplate? ScriptTemplate = null);
}
