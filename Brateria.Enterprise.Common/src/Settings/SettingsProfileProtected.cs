using System;
using System.Xml;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;


namespace Brateria.Enterprise.Common.Settings
{
    /// <summary>
    /// This Base class serves as a base class for all Profiles that have integrated authentication.
    /// </summary>
    [Serializable]
    public class SettingsProfileProtected : SettingsProfile, IAuthenticationSettings
    {
        /// <summary>
        /// Holds the decrypted value after LoadFromXml. SaveToXml encrypts it only when writing.
        /// </summary>
        private string _password;

        /// <summary>
        /// Modifies the attributes of this class.
        /// </summary>
        public SettingsProfileProtected()
        {
            // All three start as empty strings rather than null.
            UserName = "";
            PassWord = "";
            Domain = "";
        }

        /// <summary>
        /// User account.
        /// </summary>
        [ConfigurationHelp("User name used by this authentication profile.")]
        public string UserName { get; set; }

        /// <summary>
        /// User password.
        /// </summary>
        [ConfigurationHelp("Password used by this authentication profile.", Sensitive = true)]
        public string PassWord
        {
            get { return _password; }
            set
            {
                _password = value;
                // Every assignment, even one with an unchanged value, marks the profile as needing
                // a save.
                IsDirty = true;
            }
        }

        /// <summary>
        /// Depending on the authentication method: the domain.
        /// </summary>
        [ConfigurationHelp("Authentication domain, when required by the selected authentication method.")]
        public string Domain { get; set; }


        /// <summary>
        /// Loads all profile settings from a given XmlNode.
        /// </summary>
        /// <param name="xn">the node from which all values are extracted.</param>
        /// <param name="optional">Defines if all values are optional and hence fault tolerant.</param>
        /// <returns>this object.</returns>
        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            // Base fields come first and are read as required, whatever optional says.
            this.LoadBaseToXml(xn);

            UserName = SettingsLoader.LoadString(xn, "UserName", optional);
            Domain = SettingsLoader.LoadString(xn, "Domain", optional);



            PassWord = SettingsLoader.LoadString(xn, "PassWord", optional);
            // An empty stored password stays empty and is not passed to the decryptor. Any other
            // value is treated as text written by SaveToXml's encryption.
            if (!PassWord.Equals(""))
            {
                PassWord = PasswordEncryptor.DecryptSettingsValue(PassWord);
            }

            return this;
        }


        /// <summary>
        /// Writes all profile settings in a node owned by a given xmlDocument
        /// </summary>
        /// <param name="xml">The xmlDocument which owns the new node.</param>
        /// <returns>The newly created node.</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type's full name, so each subclass writes
            // under its own element name.
            XmlElement xmlProfileAuthentication = xml.CreateElement(this.GetType().FullName);

            // base document properties

            SaveBaseToXml(xml, xmlProfileAuthentication);

            XmlNode xeChild = xml.CreateElement("UserName");
            xeChild.InnerText = UserName;
            xmlProfileAuthentication.AppendChild(xeChild);

            xeChild = xml.CreateElement("Domain");
            xeChild.InnerText = Domain;
            xmlProfileAuthentication.AppendChild(xeChild);

            xeChild = xml.CreateElement("PassWord");
            // Only the encrypted form reaches the XML. An empty password is passed to the
            // encryptor too, unlike on load.
            string enc = PasswordEncryptor.EncryptSettingsValue(PassWord);
            xeChild.InnerText = enc;
            xmlProfileAuthentication.AppendChild(xeChild);

            return xmlProfileAuthentication;
        }
    }
}
