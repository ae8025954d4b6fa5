namespace Brateria.Enterprise.Designer.Properties
{
    /// <summary>
    /// The designer's application settings. The values it reads at start-up come from brateria.appsettings.json into
    /// MainSettings; the view models name this class only.
    /// </summary>
    internal sealed class Settings
    {
    }
}
