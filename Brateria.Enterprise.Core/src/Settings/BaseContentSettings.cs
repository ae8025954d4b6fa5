/*
 * Holds content-import settings: accepted file formats, filename patterns to ignore, extension
 * remappings, and how mail, ZIP and embedded content are handled. IsValidContent normalises a
 * filename's extension, applies ExtensionReplacements and then looks the result up in
 * SelectedFileFormats by enum name, while ReplaceExtension applies only the remappings. SaveToXml
 * and LoadFromXml persist the settings as child elements: enums as integers, lists joined with
 * semicolons, and ZIP passwords encrypted. Mail-specific fields are written and read only when
 * MailImportHandling is Extract. ExtensionReplacement holds one extension mapping with its dots
 * removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Processing.Contracts;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Core.Settings
{

    [Serializable]
    public class BaseContentSettings : SettingsProfile, IValidate, IBaseContentSettings
    {
        #region Initialization

        /// <summary>
        /// Backing field so the UnsupportedContentLogic setter can also rewrite
        /// SelectedFileFormats.
        /// </summary>
        private UnsupportedContentLogics _unsupportedContentLogic;

        /// <summary>
        /// Forwards to the other constructor with the default Applications value.
        /// </summary>
        public BaseContentSettings(): this(default(Common.Applications))
        {}

        public BaseContentSettings(Common.Applications app) : base()
        {
            // SelectedFileFormats must exist before UnsupportedContentLogic is assigned, because
            // the setter clears and refills it when the value is ImportAll.
            IgnoredFileFormats = new List<string>();
            SelectedFileFormats = new List<SupportedFileFormats>();
            UnsupportedContentLogic = UnsupportedContentLogics.Ignore;
            // Starts with a single empty entry, the same list LoadFromXml rebuilds when no stored
            // password survives splitting.
            ZipFilePassWords = new List<string> { "" };
            ExtensionReplacements = new List<ExtensionReplacement>();
        }

        #endregion

        #region Base Properties

        [ConfigurationHelp("Keeps the originally imported source objects alongside extracted or converted content.")]
        public bool ImportOriginals { get; set; }

        [ConfigurationHelp("Filename regular expressions for source files that must be ignored.", Example = "[\".*\\.tmp\",\"thumbs\\.db\"]")]
        public List<string> IgnoredFileFormats { get; set; }

        [ConfigurationHelp("Controls how unsupported input content is handled. ImportAll automatically enables all supported file formats.")]
        public UnsupportedContentLogics UnsupportedContentLogic
        {
            get { return _unsupportedContentLogic; }
            set 
            {
                _unsupportedContentLogic = value;
                // Only ImportAll touches the format list; switching back to another value leaves
                // the full list in place.
                if (value == UnsupportedContentLogics.ImportAll)
                {
                    SelectedFileFormats.Clear();
                    // Replaces the list with every value of SupportedFileFormats, discarding any
                    // earlier selection.
                    SelectedFileFormats.AddRange(Enum.GetValues(typeof(SupportedFileFormats)).Cast<SupportedFileFormats>().ToList());
                }
            }
        }

        [ConfigurationHelp("Controls whether content is extracted from imported mail messages.")]
        public MailImportHandling MailImportHandling { get; set; } 

        [ConfigurationHelp("Selects whether UserFileName is initialised from the subject, source filename, or its existing value.")]
        public UserFileNameContentTypes UserFileNameContentType { get; set; }
        
        [ConfigurationHelp("Controls how attached ZIP archives are processed.")]
        public ZipFileHandling ZipFileHandling { get; set; }

        [ConfigurationHelp("Passwords tried when opening encrypted ZIP files.", Sensitive = true)]
        public List<string> ZipFilePassWords { get; set; }

        [ConfigurationHelp("File formats accepted for content import.")]
        public List<SupportedFileFormats> SelectedFileFormats { get; set; }

        /// <summary>
        /// Returns false only for a null name; a name without an extension yields an empty ext,
        /// which matches a format only if a replacement maps the empty extension to one.
        /// </summary>
        public bool IsValidContent(string sFileName)
        {
            if (Path.GetExtension(sFileName) != null)
            {
                // Built-in normalisation happens before replacements, e.g. "scan.jpeg" becomes
                // "JPG", so a replacement entry for JPEG never matches.
                var ext = Path.GetExtension(sFileName).ToUpper().Replace(".", "").Replace("TIFF","TIF").Replace("JPEG","JPG");
                // Any extension ending in HTM gets an L, e.g. "SHTM" becomes "SHTML"; "HTML"
                // itself does not end in HTM and is left alone.
                if (ext.EndsWith("HTM"))
                {
                    ext = ext.Replace("HTM","HTML");
                }
                // Replacements run in list order on the running value, so entries A→B then B→C
                // turn A into C.
                foreach (var er in ExtensionReplacements)
                {
                    if (ext.Equals(er.Extension?.ToUpper()))
                    {
                        ext = er.Replacement;
                    }
                }
                // Compares against each enum member's name ignoring case, so a lowercase
                // Replacement still matches.
                return (SelectedFileFormats.Any(p => p.ToString().Equals(ext, StringComparison.InvariantCultureIgnoreCase)));
            }
            return false;
        }

        /// <summary>
        /// Unlike IsValidContent, applies no TIFF/JPEG/HTM normalisation, and the extension is
        /// written back uppercased even when no replacement matches, e.g. "a.pdf" becomes "a.PDF".
        /// </summary>
        public string ReplaceExtension(string sFileName)
        {
            // A null name makes GetExtension return null, so the name is returned unchanged.
            if (Path.GetExtension(sFileName) != null)
            {
                var ext = Path.GetExtension(sFileName).ToUpper().Replace(".", "");
                foreach (var er in ExtensionReplacements)
                {
                    if (ext.Equals(er.Extension?.ToUpper()))
                    {
                        ext = er.Replacement;
                    }
                }
                sFileName = Path.ChangeExtension(sFileName, ext);
            }
            return sFileName;
        }

        /// <summary>
        /// Each pattern is wrapped in \A and \z, so it must match the whole string passed in,
        /// ignoring case: ".*\.tmp" matches "Report.TMP" but not "Report.tmp.bak". An empty list
        /// ignores nothing.
        /// </summary>
        public bool IsIgnoredFileFormat(string sFileName)
        {
            foreach (var s in IgnoredFileFormats)
            {
                // A new Regex is built for every pattern on every call; a malformed pattern throws
                // from the Regex constructor here.
                Regex reg = new Regex(@"\A" + s + @"\z", RegexOptions.IgnoreCase);
                Match m = reg.Match(sFileName);
                if (m.Success)
                {
                    return true;
                }
            }
            return false;
        }

        [ConfigurationHelp("Mappings that replace incoming file extensions before supported-format checks and import.")]
        public List<ExtensionReplacement> ExtensionReplacements { get; set; }

        #endregion


        #region Mail Import Visible Properties

        [ConfigurationHelp("Selects which mail parts are imported and in which order: body, attachments, and embedded messages.")]
        public MailImportContentStructures ImportContentStructure { get; set; } 
        
        [ConfigurationHelp("Controls whether an embedded message is parsed, imported as a message attachment, ignored, or treated as an error.")]
        public EmbeddedMessageHandling EmbeddedMessageHandling { get; set; }

        [ConfigurationHelp("Controls how files embedded inside supported documents are imported.")]
        public EmbeddedFileHandling EmbeddedFileHandling { get; set; }

        [ConfigurationHelp("Imports the original message file itself before extracted message content.")]
        public bool ImportMessageFile { get; set; }

        [ConfigurationHelp("Includes the message header when the mail body is imported as content.")]
        public bool BodyWithMessageHeader { get; set; }

        [ConfigurationHelp("File format used when an email message is saved as imported content.")]
        public MessageSaveFormats MessageSaveFormat { get; set; }

        [ConfigurationHelp("Selects which mail attachment types are imported.")]
        public MailAttachmentTypes ImportAttachmentType { get; set; }

        #endregion


        #region IO

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type, so a derived class saves under its
            // own name.
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveBaseToXml(xml, x);


            var xmlEl = xml.CreateElement("ImportOriginals");
            // Booleans are stored as "True"/"False", enums below as their integer values.
            xmlEl.InnerText = ImportOriginals.ToString();
            x.AppendChild(xmlEl);

            xmlEl = xml.CreateElement("MailImportHandling");
            xmlEl.InnerText = ((int)MailImportHandling).ToString();
            x.AppendChild(xmlEl);

            xmlEl = xml.CreateElement("UserFileNameContentType");
            xmlEl.InnerText = ((int)UserFileNameContentType).ToString();
            x.AppendChild(xmlEl);

            xmlEl = xml.CreateElement("UnsupportedContentLogic");
            xmlEl.InnerText = ((int)UnsupportedContentLogic).ToString();
            x.AppendChild(xmlEl);

            xmlEl = xml.CreateElement("EmbeddedFileHandling");
            xmlEl.InnerText = ((int)EmbeddedFileHandling).ToString();
            x.AppendChild(xmlEl);

            xmlEl = xml.CreateElement("ZipFileHandling");
            xmlEl.InnerText = ((int)ZipFileHandling).ToString();
            x.AppendChild(xmlEl);
            
            // Passwords are joined with ';' and encrypted as one value. The separator is skipped
            // while the text is still empty, so the default list {""} saves as an empty string,
            // and load then restores the single empty entry. A password containing ';' comes back
            // as separate entries.
            xmlEl = xml.CreateElement("ZipFilePassWords");
            foreach (var w in ZipFilePassWords)
            {
                xmlEl.InnerText = xmlEl.InnerText + (string.IsNullOrEmpty(xmlEl.InnerText) ? "": ";") + w;
            }
            xmlEl.InnerText = PasswordEncryptor.EncryptSettingsValue(xmlEl.InnerText);
            x.AppendChild(xmlEl);

            xmlEl = xml.CreateElement("SelectedFileFormats");
            foreach (var p in SelectedFileFormats)
            {
                // Format values are joined as integers, e.g. values 3 and 7 give "3;7".
                xmlEl.InnerText = xmlEl.InnerText + (xmlEl.InnerText.Equals("") ? "" : ";") + ((int)p).ToString();
            }
            x.AppendChild(xmlEl);

            xmlEl = xml.CreateElement("IgnoredFileFormats");
            // Patterns are joined with ';' unencrypted; a pattern containing ';' is split into
            // several on load.
            foreach (var s in IgnoredFileFormats)
            {
                xmlEl.InnerText = xmlEl.InnerText + (xmlEl.InnerText.Equals("") ? "" : ";") + s;
            }
            x.AppendChild(xmlEl);

            xmlEl = xml.CreateElement("ExtensionReplacements");
            // Each mapping is written as a nested element by ExtensionReplacement.SaveToXml, which
            // LoadFromXml reads back by path.
            foreach (var s in ExtensionReplacements)
            {
                xmlEl.AppendChild(s.SaveToXml(xml));
            }
            x.AppendChild(xmlEl);


            // The same condition gates loading, so the save and load branches must list the same
            // fields.
            if (MailImportHandling == MailImportHandling.Extract) // also save mailconfiguration parameters
            {
                xmlEl = xml.CreateElement("ImportContentStructure");
                xmlEl.InnerText = ((int) ImportContentStructure).ToString();
                x.AppendChild(xmlEl);

                xmlEl = xml.CreateElement("EmbeddedMessageHandling");
                xmlEl.InnerText = ((int)EmbeddedMessageHandling).ToString();
                x.AppendChild(xmlEl);

                xmlEl = xml.CreateElement("ImportMessageFile");
                xmlEl.InnerText = ImportMessageFile.ToString();
                x.AppendChild(xmlEl);

                xmlEl = xml.CreateElement("MessageSaveFormat");
                xmlEl.InnerText =  ((int) MessageSaveFormat).ToString();
                x.AppendChild(xmlEl);

                xmlEl = xml.CreateElement("ImportAttachmentType");
                xmlEl.InnerText = ((int)ImportAttachmentType).ToString();
                x.AppendChild(xmlEl);

                xmlEl = xml.CreateElement("BodyWithMessageHeader");
                xmlEl.InnerText = BodyWithMessageHeader.ToString();
                x.AppendChild(xmlEl);
            }
            return x;
        }

        /// <summary>
        /// Order matters here: MailImportHandling is read first because it gates the mail block,
        /// and UnsupportedContentLogic is read before SelectedFileFormats so that the stored list
        /// replaces whatever ImportAll filled in.
        /// </summary>
        public override Common.Interfaces.ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);
            MailImportHandling = (MailImportHandling) SettingsLoader.LoadInteger(xn,"MailImportHandling", optional);
            UserFileNameContentType = (UserFileNameContentTypes) SettingsLoader.LoadInteger(xn, "UserFileNameContentType", optional);
            ImportOriginals = SettingsLoader.LoadBoolean(xn,"ImportOriginals", optional);
            UnsupportedContentLogic = (UnsupportedContentLogics)SettingsLoader.LoadInteger(xn, "UnsupportedContentLogic", optional);
            ZipFileHandling = (ZipFileHandling)SettingsLoader.LoadInteger(xn, "ZipFileHandling", optional);
            EmbeddedFileHandling = (EmbeddedFileHandling)SettingsLoader.LoadInteger(xn, "EmbeddedFileHandling", optional);

            // The stored text is decrypted before splitting, and empty pieces are dropped.
            ZipFilePassWords.Clear();
            var passwords =
                PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xn, "ZipFilePassWords", optional))
                    .Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var w in passwords)
            {
                ZipFilePassWords.Add(w);
            }
            // Keeps the list from ending up empty, matching the constructor's single empty entry.
            if (!ZipFilePassWords.Any())
            {
                ZipFilePassWords.Add("");
            }

            SelectedFileFormats.Clear();
            var fileformats =
                SettingsLoader.LoadString(xn, "SelectedFileFormats", optional)
                    .Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var f in fileformats)
            {
                // int.Parse throws on any entry that is not an integer.
                SelectedFileFormats.Add((SupportedFileFormats)int.Parse(f));
            }

            IgnoredFileFormats.Clear();
            fileformats =
                SettingsLoader.LoadString(xn, "IgnoredFileFormats", optional)
                    .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var f in fileformats)
            {
                IgnoredFileFormats.Add(f);
            }

            ExtensionReplacements.Clear();
            // Relative path: reads ExtensionReplacement elements under the ExtensionReplacements
            // child of this node.
            var xnl = xn.SelectNodes("ExtensionReplacements/ExtensionReplacement");
            foreach (XmlNode node in xnl)
            {
                // A fresh instance per node, so loaded mappings share no state.
                ExtensionReplacement er = new ExtensionReplacement();
                ExtensionReplacements.Add(er.LoadFromXml(node, optional));
            }

            if (MailImportHandling == MailImportHandling.Extract)
            {
                ImportContentStructure = (MailImportContentStructures) SettingsLoader.LoadInteger(xn, "ImportContentStructure", optional);
                EmbeddedMessageHandling = (EmbeddedMessageHandling)SettingsLoader.LoadInteger(xn, "EmbeddedMessageHandling", optional);
                ImportMessageFile = SettingsLoader.LoadBoolean(xn,"ImportMessageFile",optional);
                MessageSaveFormat = (MessageSaveFormats)SettingsLoader.LoadInteger(xn,"MessageSaveFormat",optional);
                ImportAttachmentType = (MailAttachmentTypes)SettingsLoader.LoadInteger(xn, "ImportAttachmentType", optional);
                BodyWithMessageHeader = SettingsLoader.LoadBoolean(xn,"BodyWithMessageHeader",optional);
            }
            return this;
        }
        #endregion
        
        #region Validation
        /// <summary>
        /// Adds to the base class's results; only one combination is rejected here.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> l = base.Validate();
            // Only applies when mail is extracted and no content structure is selected, either the
            // default value or None.
            if ((MailImportHandling == MailImportHandling.Extract) &&
                (ImportContentStructure == default(MailImportContentStructures) || ImportContentStructure == MailImportContentStructures.None))
            {
                if (EmbeddedMessageHandling == EmbeddedMessageHandling.Parse)
                {
                    l.Add(new ValidateResult("Embedded message parsing is not allowed without importing the body"));
                }
            }
            return l;
        }
        #endregion
    }

    /// <summary>
    /// One extension-to-extension mapping. The constructor fills both sides with placeholder text
    /// until real values are set or loaded.
    /// </summary>
    [Serializable]
    public class ExtensionReplacement
    {
        public ExtensionReplacement()
        {

            Extension = "<Ext>";
            Replacement = "<Rep>";
        }
        private string _extension;

        public string Extension
        {
            get { return _extension; }
            // Removes every dot, not only a leading one: ".jpeg" becomes "jpeg" and "tar.gz"
            // becomes "targz". Null stays null, and case is kept; IsValidContent uppercases
            // Extension when comparing.
            set { _extension = value?.Replace(".",""); }
        }

        private string _replacement;

        public string Replacement
        {
            get { return _replacement; }
            // Replacement is used as-is for the new extension, so it gets the same dot stripping.
            set { _replacement = value?.Replace(".", ""); }
        }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            // Element names here must match what LoadFromXml reads and the
            // "ExtensionReplacements/ExtensionReplacement" path used by
            // BaseContentSettings.LoadFromXml.
            XmlElement x = xml.CreateElement("ExtensionReplacement");
            XmlElement xe = xml.CreateElement("Extension");
            xe.InnerText = Extension;
            x.AppendChild(xe);

            xe = xml.CreateElement("Replacement");
            xe.InnerText = Replacement;
            x.AppendChild(xe);

            return x;
        }

        public ExtensionReplacement LoadFromXml(XmlNode xn, bool optional)
        {
            // Values go through the property setters, so dots in stored text are stripped again.
            Extension = SettingsLoader.LoadString(xn, "Extension", optional);
            Replacement = SettingsLoader.LoadString(xn, "Replacement", optional);
            // Returns itself so the caller can create, load and add in one expression.
            return this;
        }

        /// <summary>
        /// Only Replacement is checked; a null, empty or whitespace value is reported, and
        /// Extension is not validated.
        /// </summary>
        public List<ValidateResult> Validate()
        {
            List<ValidateResult> l = new List<ValidateResult>();
            if (string.IsNullOrWhiteSpace(Replacement))
            {
                l.Add(new ValidateResult("Replacement extension must have a value"));
            }
            return l;
        }


    }
}
