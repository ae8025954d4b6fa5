/*
 * Holds the type-specific settings for CSV output and persists them in XML. The constructor sets
 * the Excel output format to CSV with a semicolon separator and turns off sub-documents and sheet
 * merging. SaveToXml adds two children to the element that the base class builds: the format,
 * stored as its integer value, and the separator. LoadFromXml lets the base load its own part and
 * then reads those two children back by the same names.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings
{
    [Serializable]
    public class CsvSettings : TypeSettings
    {
        #region Constructor

        public CsvSettings()
        {
            ExcelConversionFormat = ExcelConversionFormats.Csv;
            // Semicolon is only the default. Loading a saved profile replaces it with whatever
            // string was stored.
            ExcelTxtSeparator = ";";
            ExcelCreateSubDocuments = false;
            ExcelMergeSheets = false;
        }
        #endregion
        #region Properties
        #region ExcelSettings
        /// <summary>
        /// Format to convert to
        /// </summary>
        public ExcelConversionFormats ExcelConversionFormat { get; set; }

        /// <summary>
        /// Seperator (when converting to CSV)
        /// </summary>
        public string ExcelTxtSeparator { get; set; }
        #endregion
        #endregion

        #region Public methods

        /// <summary>
        /// Saving an object to XML Document.
        /// </summary>
        /// <param name="xml">Xml document.</param>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The base class creates the element and writes the shared fields, and this method
            // only appends the two CSV-specific children.
            XmlElement node = base.SaveToXml(xml);
            XmlElement subNode;

            subNode = xml.CreateElement("ExcelConversionFormat");
            // The enum is written as a number, so saved profiles depend on the numeric values of
            // ExcelConversionFormats.
            subNode.InnerText = ((int)this.ExcelConversionFormat).ToString();
            node.AppendChild(subNode);
            subNode = xml.CreateElement("ExcelTxtSeparator");
            subNode.InnerText = this.ExcelTxtSeparator;
            node.AppendChild(subNode);

            return node;
        }

        /// <summary>
        /// Loading an object from XML Document.
        /// </summary>
        /// <param name="xn">Xml node.</param>
        /// <param name="optional">Optional value flag.</param>
        public override TypeSettings LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);
            // The stored integer is cast straight back to the enum without a range check, so an
            // unknown number becomes an undefined enum value rather than an error.
            this.ExcelConversionFormat = (ExcelConversionFormats)SettingsLoader.LoadInteger(xn, "ExcelConversionFormat", optional);
            this.ExcelTxtSeparator = SettingsLoader.LoadString(xn, "ExcelTxtSeparator", optional);

            return this;
        }
        #endregion
    }
}
