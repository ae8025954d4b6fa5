/*
 * Type-specific settings for creating child documents, carrying no values. Saving writes an empty
 * element with a fixed name, loading only selects that element, validation always returns an empty
 * list, and nothing is migrated. The class exists so ExportSettings can treat both export types
 * the same way.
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
    public class ExportTypeSettingsCreateChildDocuments : IValidate, IExportTypeSettings, IMigrate
    {
        public XmlElement SaveToXml(XmlDocument xml)
        {
            // This name must match the one LoadFromXml selects from the parent ExportSettings
            // element.
            var xnMain = xml.CreateElement("ExportTypeSettingsCreateChildDocuments");

            return xnMain;
        }

        public IExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            var xn = xnMain.SelectSingleNode("ExportTypeSettingsCreateChildDocuments");

            return this;
        }

        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var errors = new List<ValidateResult>();

            return errors;
        }

        public void Migrate(ConfigMigration migration)
        {
            // nothing to migrate
        }
    }
}
