/*
 * Holds the values needed to create a dossier: two workflow ids, applicant, dossier name,
 * deadline, tenant, the creating user's identity, and a permission flag. SaveToXml writes each
 * property as a child of an element with a fixed name. LoadFromXml selects that element under the
 * parent node it is given and reads each value back. Validate requires six of the strings to be
 * non-blank and reports each missing one separately.
 */
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;
using static Brateria.Enterprise.Common.SettingsLoader;

namespace Brateria.Enterprise.Activities.DossierManager.Settings
{
    [Serializable]
    public class ExportTypeSettingsCreateDossier : IValidate, IExportTypeSettings, IMigrate
    {
        public string ApplicantName { get; set; }

        public string WorkflowIdMain { get; set; }

        public string WorkflowIdExport { get; set; }

        public string DossierName { get; set; }

        /// <summary>
        /// Kept as free text; no date parsing or format check happens in this class.
        /// </summary>
        public string Deadline { get; set; }

        public string VirtualTenantId { get; set; }

        /// <summary>
        /// Written as "True" or "False" by bool.ToString and read back with LoadBoolean.
        /// </summary>
        public bool IsAllowCreateDossier { get; set; }

        public string CreationUsername { get; set; }

        public string CreationUserIdpTenantId { get; set; }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            // ExportSettings.SaveToXml appends this element to its own main element. LoadFromXml
            // finds it there by this exact name.
            var xnMain = xml.CreateElement("ExportTypeSettingsCreateDossier");

            // Element names come from nameof, so renaming a property changes the XML names, and
            // files saved earlier would no longer match.
            var xn = xml.CreateElement(nameof(WorkflowIdMain));
            xn.InnerText = WorkflowIdMain;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement(nameof(WorkflowIdExport));
            xn.InnerText = WorkflowIdExport;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement(nameof(ApplicantName));
            xn.InnerText = ApplicantName;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement(nameof(DossierName));
            xn.InnerText = DossierName;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement(nameof(Deadline));
            xn.InnerText = Deadline;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement(nameof(VirtualTenantId));
            xn.InnerText = VirtualTenantId;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement(nameof(CreationUsername));
            xn.InnerText = CreationUsername;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement(nameof(CreationUserIdpTenantId));
            xn.InnerText = CreationUserIdpTenantId;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement(nameof(IsAllowCreateDossier));
            // This is the only non-string value and the only one not converted to text directly.
            xn.InnerText = IsAllowCreateDossier.ToString();
            xnMain.AppendChild(xn);

            return xnMain;
        }

        public IExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            // xnMain must be the parent ExportSettings element, not this element itself, because
            // the lookup searches its children for the fixed name.
            var xn = xnMain.SelectSingleNode("ExportTypeSettingsCreateDossier");
            WorkflowIdMain = LoadString(xn, nameof(WorkflowIdMain), optional);
            WorkflowIdExport = LoadString(xn, nameof(WorkflowIdExport), optional);
            ApplicantName = LoadString(xn, nameof(ApplicantName), optional);
            DossierName = LoadString(xn, nameof(DossierName), optional);
            Deadline = LoadString(xn, nameof(Deadline), optional);
            VirtualTenantId = LoadString(xn, nameof(VirtualTenantId), optional);
            CreationUsername = LoadString(xn, nameof(CreationUsername), optional);
            CreationUserIdpTenantId = LoadString(xn, nameof(CreationUserIdpTenantId), optional);
            IsAllowCreateDossier = LoadBoolean(xn, nameof(IsAllowCreateDossier), optional);

            return this;
        }

        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // WorkflowIdExport, Deadline and IsAllowCreateDossier are not required. Every other
            // string is checked with IsNullOrWhiteSpace, so a value of "  " counts as missing.
            var errors = new List<ValidateResult>();

            // Each check adds its own message, so all problems are reported together. For example,
            // DossierName "  " with VirtualTenantId null gives two results.
            if (string.IsNullOrWhiteSpace(WorkflowIdMain))
            {
                errors.Add(new ValidateResult("WorkflowIdMain is required"));
            }

            if (string.IsNullOrWhiteSpace(ApplicantName))
            {
                errors.Add(new ValidateResult("ApplicantName is required"));
            }

            if (string.IsNullOrWhiteSpace(DossierName))
            {
                errors.Add(new ValidateResult("DossierName is required"));
            }

            if (string.IsNullOrWhiteSpace(VirtualTenantId))
            {
                errors.Add(new ValidateResult("VirtualTenantId is required"));
            }

            if (string.IsNullOrWhiteSpace(CreationUsername))
            {
                errors.Add(new ValidateResult("CreationUsername is required"));
            }

            if (string.IsNullOrWhiteSpace(CreationUserIdpTenantId))
            {
                errors.Add(new ValidateResult("CreationUserIdpTenantId is required"));
            }

            // An empty list means the settings passed validation.
            return errors;
        }

        public void Migrate(ConfigMigration migration)
        {
            // nothing to migrate
        }
    }
}
