/*
 * Holds the XML export format's XSL options and round-trips them through an ExportFormatSettings
 * element. SaveToXml writes both values as child elements, and LoadFromXml reads them back into
 * this instance and returns it. Validate reports an enabled transform that has no file name, and
 * Migrate rewrites a non-blank file name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ExportGeneral.Settings
{
    [Serializable]
    public class ExportTypeSettingsXml : IExportSettingsGeneralType
    {
        public bool IsXslEnabled { get; set; }
        public string XslFileName { get; set; }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            var eMain = xml.CreateElement("ExportFormatSettings");

            var e = xml.CreateElement("IsXslEnabled");
            // The bool is written with ToString, so it is stored as True or False.
            e.InnerText = IsXslEnabled.ToString();
            eMain.AppendChild(e);
            e = xml.CreateElement("XslFileName");
            e.InnerText = XslFileName;
            eMain.AppendChild(e);

            return eMain;
        }

        public IExportSettingsGeneralType LoadFromXml(XmlNode xnMain, bool optional)
        {
            // A bare element name matches only a direct child, so xnMain must be the node that
            // contains SaveToXml's output.
            var xn = xnMain.SelectSingleNode("ExportFormatSettings");
            IsXslEnabled = SettingsLoader.LoadBoolean(xn, "IsXslEnabled", optional);
            XslFileName = SettingsLoader.LoadString(xn, "XslFileName", optional);

            return this;
        }


        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var result = new List<ValidateResult>();
            // Only a blank name with XSL enabled is reported; a file name with XSL disabled
            // passes.
            if (IsXslEnabled && string.IsNullOrWhiteSpace(XslFileName))
            {
                result.Add(new ValidateResult("Xsl transformation enabled but no file set"));
            }

            return result;
        }

        public void Migrate(ConfigMigration migration)
        {
            // Blank names are skipped, so an unset file name is left as it is.
            if (!string.IsNullOrWhiteSpace(XslFileName))
            {
                XslFileName =
                    migration.Migrate(XslFileName, MigrationProperties.None, false);
            }
        }
    }
}
