/*
 * Three ways a configuration value can be kept; Auto is the zero default.
 */
namespace Brateria.Enterprise.Common.ConfigurationMetadata;

public enum ConfigurationPersistence
{
    Auto = 0,
    Persisted = 1,
    Runtime = 2
}
