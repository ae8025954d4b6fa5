/*
 * Holds the authentication method and host name for connecting to Dossier Manager, and saves them
 * to and loads them from XML. Both directions let the base class handle its own part first, then
 * write or read one child element per property, named after that property. The enum is stored as
 * its integer value.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Xml;
using static Brateria.Enterprise.Common.SettingsLoader;

namespace Brateria.Enterprise.Activities.DossierManager.Settings
{
    [Serializable]
    public class AuthenticationSettings : SettingsProfileProtected
    {
        public AuthenticationSettings()
        {
            // A new profile defaults to API key until LoadFromXml overwrites it.
            AuthenticationType = AuthenticationTypes.ApiKey;
        }

        [ConfigurationHelp("Authentication method used when connecting to Dossier Manager.")]
        public AuthenticationTypes AuthenticationType { get; set; }

        [ConfigurationHelp("Base URL or host name of the Dossier Manager service.", Example = "https://dossier.example.com")]
        public string HostName { get; set; }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            // The cast does no range check, so a stored number with no matching member becomes an
            // undefined enum value rather than an error.
            AuthenticationType = (AuthenticationTypes)LoadInteger(xn, nameof(AuthenticationType), optional);
            HostName = LoadString(xn, nameof(HostName), optional);

            return this;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);

            var xn = xml.CreateElement(nameof(AuthenticationType));
            // Saved as an integer so LoadInteger can read it back, which means renumbering the
            // enum members changes the meaning of saved files.
            xn.InnerText = ((int)AuthenticationType).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(HostName));
            xn.InnerText = HostName;
            xnMain.AppendChild(xn);

            return xnMain;
        }
    }
}
