/*
 * Holds the Elasticsearch connection and target-index settings of the export and round-trips them
 * through XML. SaveToXml writes the base profile fields, then one child element per property named
 * after it, storing the password only in encrypted form. LoadFromXml reads the same element names
 * back and decrypts the password. Validate reports no problems and Migrate does nothing, so
 * settings are accepted as loaded.
 */
using System.Net.Http;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;

namespace Brateria.Enterprise.Activities.ElasticFeeder.Settings
{
    [Serializable]
    public class ExportSettings : SettingsProfile
    {
        [ConfigurationHelpAttribute("URL or host name of the Elasticsearch endpoint.", Example = "https://elastic.example.com:9200")]
        public string HostName { get; set; }

        [ConfigurationHelpAttribute("User name used to authenticate with Elasticsearch.")]
        public string UserName { get; set; }

        /// <summary>
        /// Optional: a blank value leaves the client without a fingerprint.
        /// </summary>
        [ConfigurationHelpAttribute("Expected TLS certificate fingerprint of the Elasticsearch endpoint.")]
        public string CertificateFingerprint { get; set; }

        /// <summary>
        /// NearDoublesService fills {0} in this value with the physical index number; the raw value
        /// also becomes the client's default index.
        /// </summary>
        [ConfigurationHelpAttribute("Name of the Elasticsearch index that receives exported records.")]
        public string IndexName { get; set; }

        [ConfigurationHelpAttribute("Password used to authenticate with Elasticsearch.", Sensitive = true)]
        public string Password { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // create main node
            var xnSettings = xml.CreateElement(GetType().FullName);
            // add base properties
            xnSettings = SaveBaseToXml(xml, xnSettings);

            var xnHostName = xml.CreateElement(nameof(HostName));
            xnHostName.InnerText = HostName;
            xnSettings.AppendChild(xnHostName);
            var xnUserName = xml.CreateElement(nameof(UserName));
            xnUserName.InnerText = UserName;
            xnSettings.AppendChild(xnUserName);
            var xnIndexName = xml.CreateElement(nameof(IndexName));
            xnIndexName.InnerText = IndexName;
            xnSettings.AppendChild(xnIndexName);
            var xnCertificateFingerprint = xml.CreateElement(nameof(CertificateFingerprint));
            xnCertificateFingerprint.InnerText = CertificateFingerprint;
            xnSettings.AppendChild(xnCertificateFingerprint);

            var xnPassword = xml.CreateElement(nameof(Password));
            // Only the encrypted value is written, so LoadFromXml must decrypt it after reading.
            var encryptedPassword = PasswordEncryptor.EncryptSettingsValue(Password);
            xnPassword.InnerText = encryptedPassword;
            xnSettings.AppendChild(xnPassword);

            return xnSettings;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // this will load the base settings and convert any old to new settings
            LoadBaseToXml(xnMain);

            // The optional flag is passed to SettingsLoader for every element, so all five
            // properties are treated the same when missing.
            HostName = SettingsLoader.LoadString(xnMain, nameof(HostName), optional);
            UserName = SettingsLoader.LoadString(xnMain, nameof(UserName), optional);
            IndexName = SettingsLoader.LoadString(xnMain, nameof(IndexName), optional);
            CertificateFingerprint = SettingsLoader.LoadString(xnMain, nameof(CertificateFingerprint), optional);

            // This is the encrypted text written by SaveToXml; the next line replaces it with the
            // decrypted value.
            Password = SettingsLoader.LoadString(xnMain, nameof(Password), optional);
            Password = PasswordEncryptor.DecryptSettingsValue(Password);

            return this;
        }

        /// <summary>
        /// Returns an empty list, so no property, not even the host or index name, is checked here.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var rtn = new List<ValidateResult>();

            return rtn;
        }

        public override void Migrate(ConfigMigration migration)
        {
        }
    }
}
