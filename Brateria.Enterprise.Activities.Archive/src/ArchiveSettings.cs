/*
 * Holds the archive rules for five kinds of document (original, imported object, exported output,
 * message reply and error documents) plus a shared Overwrite flag, and converts them to and from
 * XML. SaveToXml writes the base profile data first. It then wraps each ArchiveTypeSettings in a
 * container element named after its property, and finally writes Overwrite. LoadFromXml finds each
 * child by the path "<container>/ArchiveTypeSettings", so the container names used on save must
 * match the paths used on load. Validate and Migrate pass the call on to each of the five
 * children.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Archive.Settings
{
    [Serializable]
    public abstract class ArchiveSettings : SettingsProfile, IValidate, IMigrate
    {
        /// <summary>
        /// All five children are created here, so LoadFromXml, Validate and Migrate can call into
        /// them without null checks; assigning null to one of these properties later would break
        /// those calls.
        /// </summary>
        public ArchiveSettings()
        {
            ArchiveOriginalSettings = new ArchiveTypeSettings();
            ArchiveImportObjectSettings = new ArchiveTypeSettings();
            ArchiveMessageReplySettings = new ArchiveTypeSettings();
            ArchiveExportedSettings = new ArchiveTypeSettings();
            ArchiveErrorDocumentsSettings = new ArchiveTypeSettings();
        }

        [ConfigurationHelp("Archive rules for the original source file or message.")]
        public ArchiveTypeSettings ArchiveOriginalSettings { get; set; }

        [ConfigurationHelp("Archive rules for the object that was imported into processing.")]
        public ArchiveTypeSettings ArchiveImportObjectSettings { get; set; }

        [ConfigurationHelp("Archive rules for successfully exported output.")]
        public ArchiveTypeSettings ArchiveExportedSettings { get; set; }

        [ConfigurationHelp("Archive rules for generated message replies.")]
        public ArchiveTypeSettings ArchiveMessageReplySettings { get; set; }

        [ConfigurationHelp("Archive rules for documents produced while handling an error.")]
        public ArchiveTypeSettings ArchiveErrorDocumentsSettings { get; set; }
        [ConfigurationHelp("Allows existing archive files with the same path and name to be overwritten.")]
        public bool Overwrite { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type, so ArchiveSettingsError and
            // ArchiveSettingsImported save under different root names.
            var xn = xml.CreateElement(GetType().FullName);
            // Base profile fields go in before the child containers, and the returned element is
            // kept as the root.
            xn = SaveBaseToXml(xml, xn);

            // The child writes its own "ArchiveTypeSettings" element, so the result is
            // ArchiveOriginalSettings/ArchiveTypeSettings, the path LoadFromXml selects.
            XmlNode xnFolder = xml.CreateElement("ArchiveOriginalSettings");
            xnFolder.AppendChild(ArchiveOriginalSettings.SaveToXml(xml));
            xn.AppendChild(xnFolder);

            xnFolder = xml.CreateElement("ArchiveImportObjectSettings");
            xnFolder.AppendChild(ArchiveImportObjectSettings.SaveToXml(xml));
            xn.AppendChild(xnFolder);

            xnFolder = xml.CreateElement("ArchiveExportedSettings");
            xnFolder.AppendChild(ArchiveExportedSettings.SaveToXml(xml));
            xn.AppendChild(xnFolder);

            xnFolder = xml.CreateElement("ArchiveMessageReplySettings");
            xnFolder.AppendChild(ArchiveMessageReplySettings.SaveToXml(xml));
            xn.AppendChild(xnFolder);

            xnFolder = xml.CreateElement("ArchiveErrorDocumentsSettings");
            xnFolder.AppendChild(ArchiveErrorDocumentsSettings.SaveToXml(xml));
            xn.AppendChild(xnFolder);
            // Stored as bool.ToString(), so the text is "True" or "False".
            SaveValueToXml(xml, xn, Overwrite.ToString(), "Overwrite");
            return xn;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base profile fields are read from the same node before the children.
            LoadBaseToXml(xnMain);

            // SelectSingleNode gives null when the container is absent, and
            // ArchiveTypeSettings.LoadFromXml takes a nullable node. The load order differs from
            // the save order, which does no harm because each child is found by name.
            ArchiveOriginalSettings.LoadFromXml(
                xnMain.SelectSingleNode("ArchiveOriginalSettings/ArchiveTypeSettings"),
                optional);
            ArchiveExportedSettings.LoadFromXml(
                xnMain.SelectSingleNode("ArchiveExportedSettings/ArchiveTypeSettings"),
                optional);
            ArchiveImportObjectSettings.LoadFromXml(
                xnMain.SelectSingleNode("ArchiveImportObjectSettings/ArchiveTypeSettings"),
                optional);
            ArchiveMessageReplySettings.LoadFromXml(
                xnMain.SelectSingleNode("ArchiveMessageReplySettings/ArchiveTypeSettings"),
                optional);
            ArchiveErrorDocumentsSettings.LoadFromXml(
                xnMain.SelectSingleNode("ArchiveErrorDocumentsSettings/ArchiveTypeSettings"),
                optional);

            Overwrite = SettingsLoader.LoadBoolean(xnMain, "Overwrite", optional);

            // The current instance is filled in place and returned, not a new object.
            return this;
        }

        private void SaveValueToXml(XmlDocument xml, XmlElement xnFolder, string propValue, string propName)
        {
            XmlElement xn = xml.CreateElement(propName);
            xn.InnerText = propValue;
            xnFolder.AppendChild(xn);
        }



        /// <summary>
        /// Results are joined in a fixed child order, and the list is empty when no child reports
        /// anything; Overwrite is not checked.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var errors = new List<ValidateResult>();
            errors.AddRange(ArchiveOriginalSettings.Validate());
            errors.AddRange(ArchiveExportedSettings.Validate());
            errors.AddRange(ArchiveImportObjectSettings.Validate());
            errors.AddRange(ArchiveMessageReplySettings.Validate());
            errors.AddRange(ArchiveErrorDocumentsSettings.Validate());

            return errors;
        }

        /// <summary>
        /// Each child rewrites its own folder and prefix strings in place.
        /// </summary>
        public override void Migrate(ConfigMigration migration)
        {
            ArchiveOriginalSettings.Migrate(migration);
            ArchiveExportedSettings.Migrate(migration);
            ArchiveImportObjectSettings.Migrate(migration);
            ArchiveMessageReplySettings.Migrate(migration);
            ArchiveErrorDocumentsSettings.Migrate(migration);
        }
    }

    /// <summary>
    /// Adds no members; its only effect is a distinct type, and so a distinct root element name in
    /// SaveToXml.
    /// </summary>
    [Serializable]
    public class ArchiveSettingsError : ArchiveSettings
    {
        public ArchiveSettingsError()
        {
        }
    }

    [Serializable]
    public class ArchiveSettingsImported : ArchiveSettings
    {
        public ArchiveSettingsImported()
        {
        }
    }
}
