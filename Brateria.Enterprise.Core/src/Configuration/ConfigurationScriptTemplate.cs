/*
 * Immutable record holding three strings, ClassName, FolderName and DefaultName, compared by
 * value.
 */
namespace Brateria.Enterprise.Core.Configuration;

public sealed record ConfigurationScriptTemplate(string ClassName, string FolderName, string DefaultName);
