/*
 * Holds the endpoints, client certificate details and a table of field mappings for a StUF import,
 * and stores them to and from XML. The constructor seeds DocumentContentType with a fixed set of
 * field links. LoadFromXml then copies saved values onto those links by matching names without
 * regard to case, so the set of names never grows. The certificate password is encrypted on save
 * and decrypted on load, so the XML holds only the encrypted form. Validate and Migrate do
 * nothing.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;


namespace Brateria.Enterprise.Activities.Stuf.Settings
{
    [Serializable]
    public class StufImportSettings : SettingsProfile, IValidate, IMigrate
    {
        [ConfigurationHelp("Endpoint URL used to retrieve document data through the configured StUF service.", Example = "https://service.example/stuf")]
        public string EndPointUrl { get; set; }
        
        [ConfigurationHelp("Endpoint URL for StUF-ZKN ZakLv01 case queries.", Example = "https://service.example/zkn/ZakLv01")]
        public string EndPointUrlZakLv01 { get; set; }

        [ConfigurationHelp("Path to the client certificate used to authenticate to the StUF services.")]
        public string ClientCertificatePath { get; set; }

        [ConfigurationHelp("Password protecting the StUF client certificate.", Sensitive = true)]
        public string ClientCertificatePassword { get; set; }

		/// <summary>
		/// Maps StUF field names to values, and GetFieldValue reads it by name. Its set of names is
		/// fixed by the constructor.
		/// </summary>
		public ICEContentType DocumentContentType { get; set; }


        public StufImportSettings()
		{
            DocumentContentType = new CEContentType();
            // The first five links start empty. Their names equal the matching strings in
            // StufFields.
            DocumentContentType.FieldLinks.Add(new FieldLink("Zender.Organisatie", ""));
            DocumentContentType.FieldLinks.Add(new FieldLink("Zender.Applicatie", ""));
            DocumentContentType.FieldLinks.Add(new FieldLink("Ontvanger.Organisatie", ""));
            DocumentContentType.FieldLinks.Add(new FieldLink("Ontvanger.Applicatie", ""));
            DocumentContentType.FieldLinks.Add(new FieldLink("Ontvanger.Administratie", ""));
            DocumentContentType.FieldLinks.Add(new FieldLink("DocIdentificatie", "<Loaded from API>"));
            
        }
		

        /// <summary>
        /// Returns the value of the first link whose name matches, ignoring case, so
        /// "docidentificatie" on a new object gives "&lt;Loaded from API&gt;". Any exception,
        /// including the one from First when nothing matches, is replaced by one naming the field,
        /// and the original is not kept.
        /// </summary>
        public string GetFieldValue(string name)
        {

            try
            {
                return DocumentContentType.FieldLinks.First(p => p.Name.Equals(name,
                    StringComparison.OrdinalIgnoreCase)).Value;
            }
            catch (Exception)
            {
                throw new Exception("Field mapping '" + name + "' does not exist");
            }
        }


        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type, so a subclass writes its own name.
            // SaveBaseToXml returns the element that the values below are added to.
            XmlElement xeSetting = xml.CreateElement(GetType().FullName);
            xeSetting = SaveBaseToXml(xml, xeSetting);

            // Add settingsvalues 
            XmlElement xe = xml.CreateElement("ClientCertificatePath");
            xe.InnerText = ClientCertificatePath;
            xeSetting.AppendChild(xe);

            xe = xml.CreateElement("ClientCertificatePassword");
            // This is the reverse of the decrypt in LoadFromXml. The two must stay paired, or the
            // loaded password will not match the saved one.
            xe.InnerText = PasswordEncryptor.EncryptSettingsValue(ClientCertificatePassword);
            xeSetting.AppendChild(xe);

            xe = xml.CreateElement("EndPointUrl");
            xe.InnerText = EndPointUrl;
            xeSetting.AppendChild(xe);

            xe = xml.CreateElement("EndPointUrlZakLv01");
            xe.InnerText = EndPointUrlZakLv01;
            xeSetting.AppendChild(xe);

            xeSetting.AppendChild(DocumentContentType.SaveToXml(xml, "DocumentContentType"));
            return xeSetting;
        }


        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base values are loaded first. The optional flag is passed on unchanged to every load
            // below.
            LoadBaseToXml(xnMain);

            EndPointUrl = SettingsLoader.LoadString(xnMain, "EndPointUrl", optional);
            EndPointUrlZakLv01 = SettingsLoader.LoadString(xnMain, "EndPointUrlZakLv01", optional);
            ClientCertificatePath = SettingsLoader.LoadString(xnMain, "ClientCertificatePath", optional);
            ClientCertificatePassword = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xnMain, "ClientCertificatePassword", optional));

            // The saved table goes into a temporary object instead of replacing
            // DocumentContentType, so the seeded links survive.
            var contentType = new CEContentType().LoadFromXml(xnMain, optional, "DocumentContentType");
            foreach (FieldLink field in contentType.FieldLinks)
            {
                FieldLink link = DocumentContentType.FieldLinks.FirstOrDefault(p => p.Name.Equals(field.Name,
                    StringComparison.OrdinalIgnoreCase));

                // Saved names with no seeded link are dropped. For example, a saved "Extra" entry
                // is ignored, and seeded links missing from the XML keep their defaults.
                if (link != null)
                    link.Value = field.Value;
            }

            return this;
        }

        /// <summary>
        /// Performs no checks, so every configuration passes.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();

            return results;
        }


        /// <summary>
        /// Performs no migration steps.
        /// </summary>
        public override void Migrate(ConfigMigration migration)
        {

        }
    }
}
