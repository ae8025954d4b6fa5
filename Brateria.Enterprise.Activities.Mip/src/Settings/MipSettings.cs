/*
 * Saves the Microsoft Information Protection profile as XML and reads it back. SaveToXml writes
 * the base profile under an element named after the runtime type, then adds one child element per
 * property. LoadFromXml reads the same names, so both methods must list the same properties. Only
 * the client secret goes through PasswordEncryptor: it is encrypted when written and decrypted
 * when read.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Mip.Settings
{
    /// <summary>
    /// Profile of the Microsoft Information Protection step: the application registration it signs
    /// in with and the identity it acts for.
    /// </summary>
    [Serializable]
    public class MipSettings : SettingsProfile
    {
        [ConfigurationHelp("Application (client) id of the app registration.")]
        public string ClientId { get; set; }

        [ConfigurationHelp("Directory (tenant) id of the app registration.")]
        public string TenantId { get; set; }

        [ConfigurationHelp("Redirect URI of the app registration.")]
        public string RedirectUri { get; set; }

        [ConfigurationHelp("Thumbprint of the certificate the app signs in with.")]
        public string CertThumbprint { get; set; }

        [ConfigurationHelp("Client secret the app signs in with.", Sensitive = true)]
        public string ClientSecret { get; set; }

        [ConfigurationHelp("User whose identity the protection acts for.")]
        public string IdentityUser { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The runtime type's full name is used here, so a subclass saves under its own element
            // name.
            var xnSettings = SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));
            // Element names come from nameof, so renaming a property renames its stored element,
            // and profiles saved earlier no longer match when loaded. ClientSecret is the only
            // value encoded before it is written; the others go into InnerText as they are.
            foreach (var (name, value) in new[] { (nameof(ClientId), ClientId), (nameof(TenantId), TenantId), (nameof(RedirectUri), RedirectUri), (nameof(CertThumbprint), CertThumbprint), (nameof(ClientSecret), PasswordEncryptor.EncryptSettingsValue(ClientSecret)), (nameof(IdentityUser), IdentityUser) })
            {
                var xe = xml.CreateElement(name);
                xe.InnerText = value;
                xnSettings.AppendChild(xe);
            }
            return xnSettings;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            ClientId = SettingsLoader.LoadString(xnMain, nameof(ClientId), optional);
            TenantId = SettingsLoader.LoadString(xnMain, nameof(TenantId), optional);
            RedirectUri = SettingsLoader.LoadString(xnMain, nameof(RedirectUri), optional);
            CertThumbprint = SettingsLoader.LoadString(xnMain, nameof(CertThumbprint), optional);
            // This reverses the EncryptSettingsValue call in SaveToXml; the other five fields are
            // read back as the plain text they were saved as.
            ClientSecret = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xnMain, nameof(ClientSecret), optional));
            IdentityUser = SettingsLoader.LoadString(xnMain, nameof(IdentityUser), optional);
            return this;
        }
    }
}
