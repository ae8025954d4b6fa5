/*
 * Settings profile that records which credential mode the Kofax Capture connection uses, persisted
 * as one integer element after the base profile's own XML.
 */
using System;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.ExportKc.Settings
{
    /// <summary>
    /// Stored as the integer value, so Windows is 0 and Kofax is 1; reordering these members
    /// changes what existing saved settings mean.
    /// </summary>
    public enum AuthenticationTypes { Windows = 0, Kofax }

    [Serializable()]
    public class AuthenticationSettings : SettingsProfileProtected
    {
        /// <summary>
        /// AuthenticationSettings. Handles storage for Kofax Capture authentication setting profile
        /// </summary>
        public AuthenticationSettings()
        {
            AuthenticationType = AuthenticationTypes.Windows;
        }

        [ConfigurationHelpAttribute("Selects Windows authentication or Kofax credentials for the Kofax Capture connection.")]
        public AuthenticationTypes AuthenticationType { get; set; }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            // The base profile is read first, so its fields are filled before this class adds its
            // own.
            base.LoadFromXml(xn, optional);

            // The stored integer is cast without a range check, so a stored 5 loads as an
            // undefined AuthenticationTypes value.
            AuthenticationType = (AuthenticationTypes)SettingsLoader.LoadInteger(xn, nameof(AuthenticationType), optional);
            return this;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = base.SaveToXml(xml);
            XmlElement xec;

            // <AuthenticationType>int</AuthenticationType>
            xec = xml.CreateElement(nameof(AuthenticationType));
            // Written as a number, so Kofax becomes "1", which matches the integer cast in
            // LoadFromXml.
            xec.InnerText = ((int)AuthenticationType).ToString();
            xe.AppendChild(xec);

            return xe;
        }
    }
}
