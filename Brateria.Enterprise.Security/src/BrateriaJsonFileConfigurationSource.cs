namespace Brateria.Enterprise.Security;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Configuration source that reads secrets from a plain JSON file.
/// </summary>
internal sealed class BrateriaJsonFileConfigurationSource : IConfigurationSource
{
    /// <summary>
    /// ApplicationPrefix selects which Applications:&lt;prefix&gt; section overrides shared keys.
    /// When it is blank, no overrides apply.
    /// </summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new BrateriaJsonFileConfigurationProvider(this);
    }

    public string Path { get; init; } = string.Empty;

    public string ApplicationPrefix { get; init; } = string.Empty;
}
