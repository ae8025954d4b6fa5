/*
 * Decides whether a saved configuration needs upgrading and runs the upgrade through the secret
 * migrator. IsRequired checks the root element and its Version attribute against this build's
 * version and throws for unreadable, newer or too-old files. It reports an upgrade when the
 * versions differ or secrets still need migrating.
 */
using System;
using System.Reflection;
using System.Xml;
using Brateria.Enterprise.ConfigCli;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.Helper_Classes;

internal static class ConfigurationFileUpgrade
{
    public static bool IsRequired(string path)
    {
        XmlDocument document = new XmlDocument();
        document.Load(path);
        string? version = document.DocumentElement?.GetAttribute("Version");
        if (document.DocumentElement?.Name != "Configuration" || !Version.TryParse(version, out Version source))
        {
            throw new InvalidOperationException("The configuration has no valid version.");
        }

        Version current = typeof(CoreSettings).Assembly.GetName().Version!;
        if (source > current)
        {
            throw new InvalidOperationException("This configuration was saved by a newer version of Designer.");
        }
        // Example: 5.1.3 is rejected as below 5.1.7, while 5.2.0 passes because only the 5.0 and
        // 5.1 lines have minimum patch levels.
        if (source.Major < 5 || (source.Major == 5 && source.Minor == 0 && source < new Version(5, 0, 20) ||
            (source.Major == 5 && source.Minor == 1 && source < new Version(5, 1, 7))))
        {
            throw new InvalidOperationException("This configuration is too old. Upgrade it to at least 5.0.20 or 5.1.7 first.");
        }

        return source != current || ConfigSecretMigrator.RequiresSecretMigration(document);
    }

    public static string Upgrade(string path, CoreSettings settings, Action ensureCanReplace)
    {
        // Called only for its checks, so an invalid file throws before the migrator is started.
        IsRequired(path);
        string? keyBase64 = Environment.GetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY");
        if (string.IsNullOrWhiteSpace(keyBase64))
        {
            keyBase64 = Environment.GetEnvironmentVariable("BRATERIA_SETTINGSENCRYPTION_KEY");
        }

        ConfigSecretMigrationReport report = ConfigSecretMigrator.UpgradeInPlace(path, keyBase64, staged =>
        {
            // The staged copy is checked again and then loaded, saved and reloaded through the
            // settings, so it is rewritten by the current settings code.
            IsRequired(staged);
            settings.LoadFromXml(staged, true, true);
            settings.SaveToXml(staged);
            settings.LoadFromXml(staged, false, true);
        }, ensureCanReplace);
        return report.Backup;
    }
}
