using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Activities.FileInsertion.Settings.DownloadType;
using Brateria.Enterprise.Activities.FileInsertion.Settings.FileInsertionType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings
{
    /// <summary>
    /// This class holds the settings for the Activity.
    /// </summary>
    [Serializable]
    public class FileInsertionSettings : SettingsProfile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileInsertionSettings"/> class.
        /// </summary>
        public FileInsertionSettings()
        {
            // Setting the type through the property also creates FileInsertionTypeObject, so it is
            // never null after construction.
            FileInsertionType = FileInsertionTypes.Fixed;

            // ConvertFile fills SelectedFileFormats with every supported format through the
            // ContentSettings setter.
            ContentSettings = new ContentSettings()
            {
                UnsupportedContentLogic = Common.Interfaces.UnsupportedContentLogics.ImportAll,
                ZipFileHandling = Common.Interfaces.ZipFileHandling.Ignore
            };

            // Like the type above, this also creates DownloadTypeObject.
            DownloadType = DownloadTypes.Default;
        }

        public ContentSettings ContentSettings { get; set; }

        /// <summary>
        /// Gets or sets the file insertion location.
        /// </summary>
        /// <value>
        /// The file insertion location.
        /// </value>
        [ConfigurationHelp("Position at which downloaded or generated files are inserted into the current document or batch.")]
        public InsertLocations InsertLocation { get; set; }

        /// <summary>
        /// Gets or sets the proxy string used when downloading inserted files.
        /// </summary>
        /// <value>
        /// The proxy address; leave empty to use the default network configuration.
        /// </value>
        [ConfigurationHelp("Proxy address used when downloading inserted files. Leave empty to use the default network configuration.", Example = "http://proxy.example:8080")]
        public String Proxy { get; set; }

        /// <summary>
        /// Gets the file insertion type string.
        /// </summary>
        /// <value>
        /// The file insertion type string.
        /// </value>
        public String FileInsertionTypeString
        {
            get { return FileInsertionType.ToString(); }
            // Enum.Parse is case-sensitive and throws on an unknown name. Assigning here also
            // replaces FileInsertionTypeObject.
            set { FileInsertionType = (FileInsertionTypes)Enum.Parse(typeof(FileInsertionTypes), value); }
        }
        
        /// <summary>
        /// Gets or sets the type of the file insertion.
        /// </summary>
        /// <value>
        /// The type of the file insertion.
        /// </value>
        private FileInsertionTypes _fileInsertionType;
        [ConfigurationHelp("Selects whether the inserted file is fixed, obtained from an extraction field, or duplicates existing content.")]
        public FileInsertionTypes FileInsertionType
        {
            get { return _fileInsertionType; }
            // Every assignment, even of the same value, throws away the current
            // FileInsertionTypeObject with its settings and creates a new empty one. An undefined
            // value throws.
            set
            {
                _fileInsertionType = value;
                switch (_fileInsertionType)
                {
                    case FileInsertionTypes.ExtractionField:
                        FileInsertionTypeObject = new FileInsertionTypeField();
                        break;
                    case FileInsertionTypes.Fixed:
                        FileInsertionTypeObject = new FileInsertionTypeFixed();
                        break;
                    case FileInsertionTypes.Duplicate:
                        FileInsertionTypeObject = new FileInsertionTypeDuplicate();
                        break;
                    default:
                        throw new Exception("Unknown file insertion type: " + _fileInsertionType.ToString());
                }
            }
        }

        /// <summary>
        /// Replaced whenever FileInsertionType is set, so set the type first and configure this
        /// object afterwards.
        /// </summary>
        public Brateria.Enterprise.Common.Settings.ActivityProcessType FileInsertionTypeObject
        { get; set; }

        /// <summary>
        /// Gets or sets the download type.
        /// </summary>
        /// <value>
        /// The download type.
        /// </value>
        private DownloadTypes _downloadType;
        [ConfigurationHelp("Selects the built-in downloader or script-based download logic.")]
        public DownloadTypes DownloadType
        {
            get { return _downloadType; }
            // Every assignment replaces DownloadTypeObject with a new empty one. An undefined
            // value throws.
            set
            {
                _downloadType = value;
                switch (_downloadType)
                {
                    case DownloadTypes.Default:
                        DownloadTypeObject = new DownloadTypeDefault();
                        break;
                    case DownloadTypes.Script:
                        DownloadTypeObject = new DownloadTypeScript();
                        break;
                    default:
                        throw new Exception("Unknown classification type: " + _downloadType.ToString());
                }
            }
        }

        /// <summary>
        /// Settings for the selected download implementation.
        /// </summary>
        [ConfigurationHelp("Settings for the download implementation selected by DownloadType.", DependsOn = "DownloadType")]
        public DownloadTypeBase DownloadTypeObject { get; set; }

        /// <summary>
        /// Gets or sets the download type string.
        /// </summary>
        /// <value>
        /// The download type string.
        /// </value>
        public String DownloadTypeString
        {
            get { return DownloadType.ToString(); }
            set { DownloadType = (DownloadTypes)Enum.Parse(typeof(DownloadTypes), value); }
        }

        /// <summary>
        /// Save Settings To Xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type, so a subclass writes a different
            // element name.
            System.Xml.XmlElement xmlOut = xml.CreateElement(this.GetType().FullName);

            // Save Base
            xmlOut = base.SaveBaseToXml(xml, xmlOut);

            // Save Properties
            XmlElement XmlElem;

            // Enums are saved as integers, so renumbering FileInsertionTypes, InsertLocations or
            // DownloadTypes changes what saved settings mean.
            XmlElem = xml.CreateElement("FileInsertionType");
            XmlElem.InnerText = ((int)FileInsertionType).ToString();
            xmlOut.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("InsertLocation");
            XmlElem.InnerText = ((int)this.InsertLocation).ToString();
            xmlOut.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("Proxy");
            XmlElem.InnerText = this.Proxy;
            xmlOut.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("DownloadType");
            XmlElem.InnerText = ((int)DownloadType).ToString();
            xmlOut.AppendChild(XmlElem);
            // Loading finds the child objects by element name, not by position.
            xmlOut.AppendChild(DownloadTypeObject.SaveToXml(xml));

            xmlOut.AppendChild(this.FileInsertionTypeObject.SaveToXml(xml));

            // Content settings are written in the form BaseContentSettings uses, with the zip
            // passwords encrypted.
            XmlElement xmlContent = xml.CreateElement("ContentSettings");
            XmlElem = xml.CreateElement("ImportOriginals");
            XmlElem.InnerText = ContentSettings.ImportOriginals.ToString();
            xmlContent.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("UnsupportedContentLogic");
            XmlElem.InnerText = ((int)ContentSettings.UnsupportedContentLogic).ToString();
            xmlContent.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("ZipFileHandling");
            XmlElem.InnerText = ((int)ContentSettings.ZipFileHandling).ToString();
            xmlContent.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("ZipFilePassWords");
            XmlElem.InnerText = PasswordEncryptor.EncryptSettingsValue(string.Join(";", ContentSettings.ZipFilePassWords.Where(p => !string.IsNullOrEmpty(p))));
            xmlContent.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("SelectedFileFormats");
            XmlElem.InnerText = string.Join(";", ContentSettings.SelectedFileFormats.Select(p => (int)p));
            xmlContent.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("IgnoredFileFormats");
            XmlElem.InnerText = string.Join(";", ContentSettings.IgnoredFileFormats);
            xmlContent.AppendChild(XmlElem);
            xmlOut.AppendChild(xmlContent);

            return xmlOut;
        }

        /// <summary>
        /// Load Settings From Xml
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public override Brateria.Enterprise.Common.Interfaces.ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Load Base
            LoadBaseToXml(xnMain);

            // Load Properties
            FileInsertionType = (FileInsertionTypes)SettingsLoader.LoadInteger(xnMain, "FileInsertionType", optional);
            this.InsertLocation = (InsertLocations)SettingsLoader.LoadInteger(xnMain, "InsertLocation", optional);
            this.Proxy = SettingsLoader.LoadString(xnMain, "Proxy", optional);

            XmlNode xnAux;
            // FileInsertionType was assigned above, which recreated FileInsertionTypeObject. Its
            // saved values must be loaded after that, or the recreation would discard them. A
            // missing node keeps the new object's defaults.
            xnAux = xnMain.SelectSingleNode("ActivityProcessType");
            if (xnAux != null)
                FileInsertionTypeObject.LoadFromXml(xnAux, optional);

            // Same order as above: assigning DownloadType recreates DownloadTypeObject, and only
            // then are its values loaded.
            DownloadType = (DownloadTypes)SettingsLoader.LoadInteger(xnMain, "DownloadType", optional);
            xnAux = xnMain.SelectSingleNode("DownloadTypeObject");
            if (xnAux != null)
                DownloadTypeObject.LoadFromXml(xnAux, optional);

            // A profile saved without content settings keeps the constructor's. The formats are
            // loaded after UnsupportedContentLogic, whose ImportAll would otherwise replace them.
            xnAux = xnMain.SelectSingleNode("ContentSettings");
            if (xnAux != null)
            {
                ContentSettings.ImportOriginals = SettingsLoader.LoadBoolean(xnAux, "ImportOriginals", optional);
                ContentSettings.UnsupportedContentLogic = (Common.Interfaces.UnsupportedContentLogics)SettingsLoader.LoadInteger(xnAux, "UnsupportedContentLogic", optional);
                ContentSettings.ZipFileHandling = (Common.Interfaces.ZipFileHandling)SettingsLoader.LoadInteger(xnAux, "ZipFileHandling", optional);
                ContentSettings.ZipFilePassWords = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xnAux, "ZipFilePassWords", optional))
                    .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).DefaultIfEmpty("").ToList();
                ContentSettings.SelectedFileFormats = SettingsLoader.LoadString(xnAux, "SelectedFileFormats", optional)
                    .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => (SupportedFileFormats)int.Parse(p)).ToList();
                ContentSettings.IgnoredFileFormats = SettingsLoader.LoadString(xnAux, "IgnoredFileFormats", optional)
                    .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            return this;
        }

        /// <summary>
        /// Validate the Settings
        /// </summary>
        /// <returns></returns>
        public override List<Common.Interfaces.ValidateResult> Validate()
        {
            List<Common.Interfaces.ValidateResult> result = new List<Common.Interfaces.ValidateResult>();
            
            // Results come only from the two child objects; this class adds no checks of its own.
            result.AddRange(FileInsertionTypeObject.Validate());

            result.AddRange(DownloadTypeObject.Validate());

            return result;
        }

        /// <summary>
        /// Updates the settings from stored settings, for example document type id to name and name to id
        /// This is run both direction when the settings are loaded and saved to xml
        /// </summary>
        /// <param name="logic"></param>
        public override void UpdateFromStored(RulePasteLogic logic)
        {           
            // Only DownloadTypeObject takes part in storing, unstoring and script handling.
            DownloadTypeObject.UpdateFromStored(logic);
        }

        /// <summary>
        /// Store Items
        /// </summary>
        public override void StoreItems()
        {
            DownloadTypeObject.StoreItems();
        }

        /// <summary>
        /// UnStore Items
        /// </summary>
        public override void UnStoreItems()
        {
            DownloadTypeObject.UnStoreItems();
        }
        public override int HasScriptCnt(string name)
        {
            // Returns 0 when there is no download object.
            return DownloadTypeObject?.HasScriptCnt(name) ?? 0;
        }

        public override void ReplaceScript(string oldName, string newName)
        {
            DownloadTypeObject?.ReplaceScript(oldName, newName);
        }
    }
}
