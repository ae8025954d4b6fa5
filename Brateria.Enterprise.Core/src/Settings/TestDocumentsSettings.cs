/*
 * Settings for the documents used in test runs: a folder and one switch for each of the PNG, PDF,
 * TIFF and JPEG file types. They save to and load from a "TestDocumentsSettings" element, and
 * Migrate passes the folder path through the configuration migration.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Core.Settings;

[Serializable]
public class TestDocumentsSettings : IMigrate
{
    public TestDocumentsSettings()
    {
        // PDF is the only file type switched on by default; the other switches start false.
        UsePdf = true;
    }

    [ConfigurationHelp("Folder containing documents used for Designer test runs.")]
    public string DocumentsFolder { get; set; }

    [ConfigurationHelp("Includes PNG files from the test-documents folder.")]
    public bool UsePng { get; set; }

    [ConfigurationHelp("Includes PDF files from the test-documents folder.")]
    public bool UsePdf { get; set; }

    [ConfigurationHelp("Includes TIFF files from the test-documents folder.")]
    public bool UseTif { get; set; }

    [ConfigurationHelp("Includes JPEG files from the test-documents folder.")]
    public bool UseJpg { get; set; }


    public System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
    {
        var xmlMain = xml.CreateElement("TestDocumentsSettings");

        var main = xml.CreateElement("DocumentsFolder");
        main.InnerText = DocumentsFolder;
        xmlMain.AppendChild(main);

        main = xml.CreateElement("UsePng");
        // bool.ToString writes "True" or "False".
        main.InnerText = UsePng.ToString();
        xmlMain.AppendChild(main);

        main = xml.CreateElement("UsePdf");
        main.InnerText = UsePdf.ToString();
        xmlMain.AppendChild(main);

        main = xml.CreateElement("UseTif");
        main.InnerText = UseTif.ToString();
        xmlMain.AppendChild(main);

        main = xml.CreateElement("UseJpg");
        main.InnerText = UseJpg.ToString();
        xmlMain.AppendChild(main);

        return xmlMain;
    }

    public TestDocumentsSettings LoadFromXml(System.Xml.XmlNode xnMain, bool optional = false)
    {
        // The caller passes the parent node, because the values are read from its
        // TestDocumentsSettings child, the element that SaveToXml creates.
        var node = xnMain.SelectSingleNode("TestDocumentsSettings");

        DocumentsFolder = SettingsLoader.LoadString(node, "DocumentsFolder", optional);
        UsePng = SettingsLoader.LoadBoolean(node, "UsePng", optional);
        UsePdf = SettingsLoader.LoadBoolean(node, "UsePdf", optional);
        UseTif = SettingsLoader.LoadBoolean(node, "UseTif", optional);
        UseJpg = SettingsLoader.LoadBoolean(node, "UseJpg", optional);

        return this;
    }

    public void Migrate(ConfigMigration migration)
    {
        // The folder is handed to the migration tagged as a default-folder property, and the value
        // it returns replaces the stored path.
        DocumentsFolder = migration.Migrate(DocumentsFolder, MigrationProperties.DefaultFolder);
    }
}
