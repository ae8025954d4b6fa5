/*
 * Holds the SOEV host name and API key and round-trips them through XML. The key is encrypted with
 * PasswordEncryptor when saved and decrypted when loaded, so callers such as the feed service see
 * the plain key.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Soev.Settings
{
    [Serializable]
    public class ExportSettings : SettingsProfile
    {
        [ConfigurationHelp("Base host name or URL of the SOEV service to which data is exported.", Example = "https://soev.example")]
        public string HostName { get; set; }
        [ConfigurationHelp("API key used to authenticate requests to the SOEV service.", Sensitive = true)]
        public string ApiKey { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type's full name, with the short name used if
            // that is null.
            XmlElement xnDocument = xml.CreateElement(base.GetType().FullName ?? base.GetType().Name);
            xnDocument = base.SaveBaseToXml(xml, xnDocument);

            XmlElement xHostName = xml.CreateElement("HostName");
            xHostName.InnerText = this.HostName;
            xnDocument.AppendChild(xHostName);

            XmlElement xApiKey = xml.CreateElement("ApiKey");
            string encryptedApiKey = PasswordEncryptor.EncryptSettingsValue(this.ApiKey);
            xApiKey.InnerText = encryptedApiKey;
            xnDocument.AppendChild(xApiKey);

            return xnDocument;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base profile fields are read first, mirroring SaveBaseToXml in the save path.
            this.LoadBaseToXml(xnMain);
            this.HostName = SettingsLoader.LoadString(xnMain, "HostName", optional);
            this.ApiKey = SettingsLoader.LoadString(xnMain, "ApiKey", optional);
            this.ApiKey = PasswordEncryptor.DecryptSettingsValue(this.ApiKey);

            return this;
        }
    }
}
