/*
 * Tests how ExportSettings round-trips through XML. The password is written encrypted with the key
 * from BRATERIA_SETTINGS_ENCRYPTION_KEY. A missing required element raises LoadConfigFileException
 * unless loading is told values are optional. A value encrypted under one key cannot be decrypted
 * under another.
 */
using System.Xml;
using Brateria.Enterprise.Activities.ElasticFeeder.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Xunit;

namespace Brateria.Enterprise.Tests;

[Collection("environment")]
public class SettingsProfileTests
{
    /// <summary>
    /// Each test starts from the same key, and the third test changes it. The "environment"
    /// collection keeps tests that share process environment variables from running at the same
    /// time.
    /// </summary>
    public SettingsProfileTests() =>
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "test-settings-key");

    private static XmlElement Save(ExportSettings settings)
    {
        var xml = new XmlDocument();
        var element = settings.SaveToXml(xml);
        // SaveToXml returns an element created for the given document; appending it makes it that
        // document's root.
        xml.AppendChild(element);
        return element;
    }

    [Fact]
    public void AProfileSavedToXmlLoadsBackWithItsPasswordProtected()
    {
        var saved = new ExportSettings { Name = "Elastic", HostName = "http://127.0.0.1:9200", IndexName = "docs", Password = "s3cret" };

        var element = Save(saved);
        Assert.DoesNotContain("s3cret", element.OuterXml);
        Assert.True(PasswordEncryptor.IsModernEncryptedValue(element["Password"]!.InnerText));

        var loaded = (ExportSettings)new ExportSettings().LoadFromXml(element, false);
        Assert.Equal((saved.Id, "Elastic", "http://127.0.0.1:9200", "docs", "s3cret"),
            (loaded.Id, loaded.Name, loaded.HostName, loaded.IndexName, loaded.Password));
    }

    [Fact]
    public void AMissingValueIsAnErrorUnlessItIsOptional()
    {
        var element = Save(new ExportSettings { Name = "Elastic", HostName = "h", Password = "p" });
        element.RemoveChild(element["HostName"]!);

        Assert.Throws<LoadConfigFileException>(() => new ExportSettings().LoadFromXml(element, false));
        // Passing true as the second LoadFromXml argument treats absent elements as optional, so
        // the same element now loads with HostName left empty.
        Assert.True(string.IsNullOrEmpty(((ExportSettings)new ExportSettings().LoadFromXml(element, true)).HostName));
    }

    [Fact]
    public void APasswordSavedUnderAnotherKeyDoesNotOpen()
    {
        var encrypted = PasswordEncryptor.EncryptSettingsValue("s3cret");
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "another-key");

        Assert.ThrowsAny<Exception>(() => PasswordEncryptor.DecryptSettingsValue(encrypted));
    }
}
