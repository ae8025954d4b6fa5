/*
 * Immutable record holding two strings, Key and Title, compared by value.
 */
namespace Brateria.Enterprise.Core.Configuration;

public sealed record ConfigurationCreationOption(string Key, string Title);
