/*
 * Saves the Packaging profile as XML and reads it back. It holds three PackageFileSettings, for
 * the original, the exported and the import object files, each written as its own child element,
 * plus the encryption flag and the password. SaveToXml and LoadFromXml match up through element
 * names taken from nameof. The password is the only value passed through PasswordEncryptor:
 * encrypted when written, decrypted when read.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Packaging.Settings
{
    /// <summary>
    /// Profile of the Packaging step: which of the original, the exported and the import object
    /// files are packed, where and under which file name, and the package password.
    /// </summary>
    [Serializable]
    public class PackageSettings : SettingsProfile
    {
        /// <summary>
        /// Each of the three entries starts as a new instance. LoadFromXml therefore fills it in
        /// place, and a profile that was never loaded still has non-null entries to save.
        /// </summary>
        public PackageFileSettings PackageOriginalSettings { get; set; } = new PackageFileSettings();

        public PackageFileSettings PackageExportedSettings { get; set; } = new PackageFileSettings();

        public PackageFileSettings PackageImportObjectSettings { get; set; } = new PackageFileSettings();

        [ConfigurationHelp("Encrypts the packages with the password.")]
        public bool IsEncryption { get; set; }

        [ConfigurationHelp("Password of the encrypted packages.", Sensitive = true)]
        public string Password { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnSettings = SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));
            xnSettings.AppendChild(PackageOriginalSettings.SaveToXml(xml, nameof(PackageOriginalSettings)));
            xnSettings.AppendChild(PackageExportedSettings.SaveToXml(xml, nameof(PackageExportedSettings)));
            xnSettings.AppendChild(PackageImportObjectSettings.SaveToXml(xml, nameof(PackageImportObjectSettings)));
            // bool.ToString writes the text True or False as the element content.
            var xe = xml.CreateElement(nameof(IsEncryption));
            xe.InnerText = IsEncryption.ToString();
            xnSettings.AppendChild(xe);
            xe = xml.CreateElement(nameof(Password));
            xe.InnerText = PasswordEncryptor.EncryptSettingsValue(Password);
            xnSettings.AppendChild(xe);
            return xnSettings;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            // SelectSingleNode returns null when the child element is missing.
            // PackageFileSettings.LoadFromXml then returns at once, so that entry keeps its
            // earlier values and is not reset.
            PackageOriginalSettings.LoadFromXml(xnMain.SelectSingleNode(nameof(PackageOriginalSettings)), optional);
            PackageExportedSettings.LoadFromXml(xnMain.SelectSingleNode(nameof(PackageExportedSettings)), optional);
            PackageImportObjectSettings.LoadFromXml(xnMain.SelectSingleNode(nameof(PackageImportObjectSettings)), optional);
            IsEncryption = SettingsLoader.LoadBoolean(xnMain, nameof(IsEncryption), optional);
            Password = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xnMain, nameof(Password), optional));
            return this;
        }
    }

    /// <summary>
    /// One kind of file of a package: whether it is kept, in which folder and under which file name.
    /// </summary>
    [Serializable]
    public class PackageFileSettings
    {
        public bool Save { get; set; }

        public string FolderPath { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// The caller passes the element name, which is how the parent keeps the three file kinds
        /// apart under one shared shape. Save is stored as its ToString text.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml, string elementName)
        {
            var x = xml.CreateElement(elementName);
            foreach (var (name, value) in new[] { (nameof(Save), Save.ToString()), (nameof(FolderPath), FolderPath), (nameof(FileName), FileName) })
            {
                var xe = xml.CreateElement(name);
                xe.InnerText = value;
                x.AppendChild(xe);
            }
            return x;
        }

        public void LoadFromXml(XmlNode xn, bool optional)
        {
            // When the element is missing, Save, FolderPath and FileName keep their current values
            // instead of being cleared. This matters when the same object is loaded more than
            // once.
            if (xn == null)
                return;
            Save = SettingsLoader.LoadBoolean(xn, nameof(Save), optional);
            FolderPath = SettingsLoader.LoadString(xn, nameof(FolderPath), optional);
            FileName = SettingsLoader.LoadString(xn, nameof(FileName), optional);
        }
    }
}
