/*
 * Ties one source file format to a target conversion format and to the type-specific settings
 * object for that target. Setting ConversionFormat replaces ActiveTypeSettings with a fresh
 * default object of the matching kind. That is why LoadFromXml sets the format first and only then
 * loads the nested settings element into the new object. The XML form stores both formats as
 * integers followed by the settings element. Validation, profile loading and the script helpers
 * all delegate to ActiveTypeSettings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.FileConverter.Settings
{
    [Serializable]
    public class ConvertTypeSettings : IValidate
    {
        #region Private fields

        private SupportedFileFormats _fileFormat;
        private ConversionFormats _conversionFormat;

        #endregion

        #region Constructor

        public ConvertTypeSettings()
        {
            // New instances default to PDF conversion with default PdfSettings.
            ConversionFormat = ConversionFormats.Pdf;
            ActiveTypeSettings = new PdfSettings();
        }

        #endregion

        #region Properties

        public SupportedFileFormats FileFormat
        {
            get
            {
                return this._fileFormat;
            }
            set
            {
                this._fileFormat = value;
            }
        }

        public ConversionFormats ConversionFormat
        {
            get
            {
                return this._conversionFormat;
            }
            set
            {
                // Every assignment, even of the current value, discards the existing
                // ActiveTypeSettings and all values it held.
                this._conversionFormat = value;
                switch (this._conversionFormat)
                {
                    case ConversionFormats.None:
                        // None leaves no settings object, so the members below check
                        // ActiveTypeSettings for null before using it.
                        this.ActiveTypeSettings = null;
                        break;
                    case ConversionFormats.Jpeg:
                        this.ActiveTypeSettings = new JpegSettings();
                        break;
                    case ConversionFormats.Pdf:
                        this.ActiveTypeSettings = new PdfSettings();
                        break;
                    case ConversionFormats.Tif:
                        this.ActiveTypeSettings = new TifSettings();
                        break;
                    case ConversionFormats.Csv:
                        this.ActiveTypeSettings = new CsvSettings();
                        break;
                    case ConversionFormats.Script:
                        this.ActiveTypeSettings = new ScriptSettings();
                        break;
                    default:
                        // An undefined value, such as one cast from an unknown stored integer,
                        // throws here. By then _conversionFormat is already assigned, while
                        // ActiveTypeSettings still holds the previous object.
                        throw new Exception("Conversionformat '" + this.ConversionFormat.ToString() + "' not supported");
                }
            }
        }

        public TypeSettings ActiveTypeSettings { get; set; }

        #endregion

        #region Public methods

        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement node = xml.CreateElement("ConvertTypeSettings");
            XmlElement sc = xml.CreateElement("FileFormat");
            sc.InnerText = ((int)this.FileFormat).ToString();
            node.AppendChild(sc);
            sc = xml.CreateElement("ConversionFormat");
            sc.InnerText = ((int)this.ConversionFormat).ToString();
            node.AppendChild(sc);
            // With format None, no settings element is written, and loading then has no settings
            // to read.
            if (this.ActiveTypeSettings != null)
                node.AppendChild(this.ActiveTypeSettings.SaveToXml(xml));

            return node;
        }

        /// <summary>
        /// Loading an object from XML Document.
        /// </summary>
        /// <param name="xn">Xml node.</param>
        /// <param name="optional">Optional value flag.</param>
        public ConvertTypeSettings LoadFromXml(XmlNode xn, bool optional)
        {
            // FileFormat is plain storage; only the ConversionFormat assignment on the next line
            // has side effects.
            this.FileFormat = (SupportedFileFormats)SettingsLoader.LoadInteger(xn, "FileFormat", optional);
            this.ConversionFormat = (ConversionFormats)SettingsLoader.LoadInteger(xn, "ConversionFormat", optional);
            this.ActiveTypeSettings?.LoadFromXml(xn.SelectSingleNode("TypeSettings"), optional);
            return this;
        }

        /// <summary>
        /// Validate the object .
        /// </summary>
        /// <returns>List of validation messages</returns>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // The parentIds argument is not passed on; the nested settings are always validated
            // with null.
            var results = new List<ValidateResult>();
            if (ActiveTypeSettings != null)
                results.AddRange(ActiveTypeSettings.Validate(null));
            return results;
        }

        /// <summary>
        /// Loads the used profiles.
        /// </summary>
        public void LoadProfilesToObject()
        {
            this.ActiveTypeSettings?.LoadProfilesToObject();
        }

        /// <summary>
        /// Returns 1 when the active settings are script settings whose class matches ignoring
        /// case, and 0 otherwise, including for every non-script format.
        /// </summary>
        public int HasScript(string scriptClass)
        {
            if (this.ActiveTypeSettings is ScriptSettings sctype && sctype.ScriptClass.Equals(scriptClass, StringComparison.InvariantCultureIgnoreCase))
                return 1;
            return 0;
        }

        /// <summary>
        /// Renames only on a case-insensitive match. For example, "ReportScript" matches
        /// "reportscript" and becomes newName exactly as given.
        /// </summary>
        public void ReplaceScript(string oldName, string newName)
        {
            if (this.ActiveTypeSettings is ScriptSettings sctype && sctype.ScriptClass.Equals(oldName, StringComparison.InvariantCultureIgnoreCase))
                sctype.ScriptClass = newName;
        }
        #endregion
    }
}
