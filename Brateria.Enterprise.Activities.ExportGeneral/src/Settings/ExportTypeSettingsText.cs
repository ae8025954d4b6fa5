/*
 * Holds the text-file options of the general export, such as separator, quoting, header and
 * field-name rows, appending and the file extension, and stores them in an ExportFormatSettings
 * XML element. SaveToXml and LoadFromXml use matching element names, and the constructor's
 * defaults give comma-separated output with a .csv extension.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ExportGeneral.Settings
{
    [Serializable]
    public class ExportTypeSettingsText : IValidate, IExportSettingsGeneralType, IMigrate
    {
        #region Settings

        /// <summary>
        /// The flags are written with ToString, so they appear as True or False in the XML.
        /// </summary>
        public bool IsIncludeHeaderRow { get; set; }

        public bool IsIncludeFieldNames { get; set; }

        public bool IsAddDoubleQuotes { get; set; }

        public bool IsAppendToExistingFile { get; set; }

        public bool IsTableSeparation { get; set; }

        public string Separator { get; set; }

        private string _fileExtension;
        public string FileExtension
        {
            get => _fileExtension;
            // The stored extension always starts with a dot: csv becomes .csv, .txt is kept, and
            // an empty string becomes a lone dot.
            set
            {
                // add '.' to extension if user didn't
                if (!value.StartsWith("."))
                {
                    _fileExtension = "." + value;
                }
                else
                {
                    _fileExtension = value;
                }
            }
        }
        #endregion Settings

        #region Interface IObject
        public XmlElement SaveToXml(XmlDocument xml)
        {
            //element
            var exportdata = xml.CreateElement("ExportFormatSettings");

            var el = xml.CreateElement("IsIncludeFieldNames");
            el.InnerText = IsIncludeFieldNames.ToString();
            exportdata.AppendChild(el);

            el = xml.CreateElement("IsIncludeHeaderRow");
            el.InnerText = IsIncludeHeaderRow.ToString();
            exportdata.AppendChild(el);

            el = xml.CreateElement("IsAddDoubleQuotes");
            el.InnerText = IsAddDoubleQuotes.ToString();
            exportdata.AppendChild(el);

            el = xml.CreateElement("IsAppendToExistingFile");
            el.InnerText = IsAppendToExistingFile.ToString();
            exportdata.AppendChild(el);

            el = xml.CreateElement("IsTableSeparation");
            el.InnerText = IsTableSeparation.ToString();
            exportdata.AppendChild(el);

            el = xml.CreateElement("Separator");
            el.InnerText = Separator;
            exportdata.AppendChild(el);

            el = xml.CreateElement("FileExtension");
            el.InnerText = FileExtension;
            exportdata.AppendChild(el);

            return exportdata;
        }

        /// <summary>
        /// Import settings from config
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional">Should config item demand exist in configuration.xml?</param>
        public IExportSettingsGeneralType LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Reads from the ExportFormatSettings child of the given node, the element SaveToXml
            // produces, and not from the node itself.
            var xn = xnMain.SelectSingleNode("ExportFormatSettings");

            IsIncludeFieldNames = SettingsLoader.LoadBoolean(xn, "IsIncludeFieldNames", optional);
            IsIncludeHeaderRow = SettingsLoader.LoadBoolean(xn, "IsIncludeHeaderRow", optional);
            IsAddDoubleQuotes = SettingsLoader.LoadBoolean(xn, "IsAddDoubleQuotes", optional);
            IsAppendToExistingFile = SettingsLoader.LoadBoolean(xn, "IsAppendToExistingFile", optional);
            IsTableSeparation = SettingsLoader.LoadBoolean(xn, "IsTableSeparation", optional);
            Separator = SettingsLoader.LoadString(xn, "Separator", optional);
            // Goes through the FileExtension setter, so a loaded extension without a dot gets one.
            FileExtension = SettingsLoader.LoadString(xn, "FileExtension", optional);
            
            return this;
        }

        /// <summary>
        /// Validation of settings.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // Always returns an empty list.
            var res = new List<ValidateResult>();
            return res;
        }
        #endregion Interface IObject

        public ExportTypeSettingsText()
        {
            Separator = ",";
            FileExtension = ".csv";
        }

        /// <summary>
        /// ExportSettings.Migrate calls this through IMigrate; it changes nothing.
        /// </summary>
        public void Migrate(ConfigMigration migration) { }
    }
}
