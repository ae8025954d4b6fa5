/*
 * Holds the archive rules for one kind of document: target folder, file name prefix, trigger-file
 * options and several flags. Each property is saved as a text child of an "ArchiveTypeSettings"
 * element and read back by name through SettingsLoader. When a stored configuration has no
 * AllowUnsafeDynamicArchivePath element, that flag is derived from Save and a check on
 * ArchiveFolder. Validate checks anything only when Save is set, and Migrate rewrites only the
 * folder and prefix strings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Archive.Settings
{
    [Serializable]
    public class ArchiveTypeSettings : IMigrate
    {
        public ArchiveTypeSettings()
        {
            // Strings start as empty, not null, so a fresh instance passes IsNullOrEmpty checks in
            // a predictable way and saves empty elements.
            ArchiveFolder = "";
            FileNamePrefix = "";
            TriggerExtension = "";
        }

        public string ArchiveFolder { get; set; }
        public string FileNamePrefix { get; set; }
        public bool ParseValuesAsText { get; set; }
        public bool CreateTrigger { get; set; }


        /// <summary>
        /// Turns archiving on for this kind of document, and Validate skips every check while it is
        /// false.
        /// </summary>
        public bool Save { get; set; }

        public bool IsTriggerNoExt { get; set; }

        public bool IsRequireFolderExists { get; set; }

        public bool AllowUnsafeDynamicArchivePath { get; set; }


        private string _triggerExtension;

        public string TriggerExtension
        {
            get => _triggerExtension;
            set
            {
                // Normalizes to a leading dot, for example "txt" becomes ".txt" and ".txt" stays
                // ".txt"; null or "" is stored as "", so the getter never returns null.
                if (!string.IsNullOrEmpty(value))
                {
                    _triggerExtension = (!value.StartsWith(".") ? "." : "") + value;
                }
                else
                {
                    _triggerExtension = "";
                }
            }
        }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = xml.CreateElement("ArchiveTypeSettings");

            XmlElement xnFolder = null;
            SaveValueToXml(xml, xnFolder, xn, ArchiveFolder, "ArchiveFolder");
            SaveValueToXml(xml, xnFolder, xn, FileNamePrefix, "FileNamePrefix");

            // Booleans are written as "True" or "False".
            SaveValueToXml(xml, xnFolder, xn, ParseValuesAsText.ToString(), "ParseValuesAsText");
            SaveValueToXml(xml, xnFolder, xn, CreateTrigger.ToString(), "CreateTrigger");
            SaveValueToXml(xml, xnFolder, xn, IsTriggerNoExt.ToString(), "IsTriggerNoExt");
            SaveValueToXml(xml, xnFolder, xn, IsRequireFolderExists.ToString(), "IsRequireFolderExists");
            SaveValueToXml(xml, xnFolder, xn, AllowUnsafeDynamicArchivePath.ToString(), "AllowUnsafeDynamicArchivePath");
            SaveValueToXml(xml, xnFolder, xn, TriggerExtension, "TriggerExtension");
            SaveValueToXml(xml, xnFolder, xn, Save.ToString(), "Save");

            return xn;
        }


        /// <summary>
        /// xnMain is null when the parent had no matching container, and both the node and the
        /// optional flag are passed to SettingsLoader unchanged.
        /// </summary>
        public ArchiveTypeSettings LoadFromXml(XmlNode? xnMain, bool optional)
        {
            ArchiveFolder = SettingsLoader.LoadString(xnMain, "ArchiveFolder", optional);
            FileNamePrefix = SettingsLoader.LoadString(xnMain, "FileNamePrefix", optional);

            ParseValuesAsText = SettingsLoader.LoadBoolean(xnMain, "ParseValuesAsText", optional);

            CreateTrigger = SettingsLoader.LoadBoolean(xnMain, "CreateTrigger", optional);
            IsTriggerNoExt = SettingsLoader.LoadBoolean(xnMain, "IsTriggerNoExt", optional);
            IsRequireFolderExists = SettingsLoader.LoadBoolean(xnMain, "IsRequireFolderExists", optional);
            // The value is assigned through the setter, so a loaded extension without a dot gets
            // one.
            TriggerExtension = SettingsLoader.LoadString(xnMain, "TriggerExtension", optional);

            Save = SettingsLoader.LoadBoolean(xnMain, "Save", optional);
            // The presence check tells an explicitly stored value apart from a missing one, and ?.
            // avoids a throw here when xnMain is null.
            var unsafePathNode = xnMain?.SelectSingleNode("AllowUnsafeDynamicArchivePath");
            // This must run after Save and ArchiveFolder are loaded. With no element and Save
            // false the result is false; with Save true it is whatever
            // ArchivePathResolver.RequiresLegacyUnrestricted returns for the loaded folder.
            AllowUnsafeDynamicArchivePath = unsafePathNode != null
                ? SettingsLoader.LoadBoolean(xnMain, "AllowUnsafeDynamicArchivePath", optional)
                : Save && ArchivePathResolver.RequiresLegacyUnrestricted(ArchiveFolder);

            return this;
        }

        /// <summary>
        /// The incoming xn value is replaced by a newly created element, so callers can pass null;
        /// the new text element is appended under xnFolder.
        /// </summary>
        private void SaveValueToXml(XmlDocument xml, XmlElement? xn, XmlElement xnFolder, string propValue,
            string propName)
        {
            xn = xml.CreateElement(propName);
            xn.InnerText = propValue;
            xnFolder.AppendChild(xn);
        }


        /// <summary>
        /// Example: with Save true, empty folder, empty prefix, CreateTrigger true and empty
        /// extension, the result holds three entries. AllowUnsafeDynamicArchivePath adds a fourth
        /// entry with Warning weight.
        /// </summary>
        public virtual List<ValidateResult> Validate()
        {
            var errors = new List<ValidateResult>();

            if (Save)
            {
                if (string.IsNullOrEmpty(ArchiveFolder))
                    errors.Add(new ValidateResult("SaveOriginalFiles: Folder not set"));
                if (string.IsNullOrEmpty(FileNamePrefix))
                    errors.Add(new ValidateResult("SaveOriginalFiles: Filename not set"));
                if (CreateTrigger && string.IsNullOrEmpty(TriggerExtension))
                    errors.Add(new ValidateResult("SaveOriginalFiles: Trigger is enabled but no extension is set"));
                if (AllowUnsafeDynamicArchivePath)
                    errors.Add(new ValidateResult(
                        "SaveOriginalFiles: Legacy unrestricted dynamic archive path is enabled. Configure a static archive root or {CEProcessResultPathFull} before dynamic fields.",
                        ValidateResult.Weights.Warning));
            }

            return errors;
        }

        /// <summary>
        /// TriggerExtension and the boolean flags are left unchanged by migration.
        /// </summary>
        public virtual void Migrate(ConfigMigration migration)
        {
            ArchiveFolder = migration.Migrate(ArchiveFolder, MigrationProperties.None, false);
            FileNamePrefix = migration.Migrate(FileNamePrefix, MigrationProperties.None, false);
        }
    }
}
