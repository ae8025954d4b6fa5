/*
 * Holds one conversion profile. It has a general per-type settings object used as the default, a
 * list of overrides for individual file formats, and the formats the profile converts. Lookups
 * take the first override whose FileFormat matches and otherwise fall back to GeneralSettings;
 * ActiveSettings applies this lookup to ActiveFileFormat. The XML form stores the selected formats
 * as semicolon-joined integers plus nested ConvertTypeSettings elements. The remaining overrides
 * walk GeneralSettings and then each override in list order, delegating to their type settings.
 */
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.FileConverter.Settings
{
    [Serializable]
    public class ConvertSettings : SettingsProfile 
    {
        /// <summary>
        /// All three members start non-null, and GeneralSettings starts as a PDF conversion. This
        /// lets lookups, validation and SaveToXml run on a freshly created profile.
        /// </summary>
        public ConvertSettings()
        {
            SelectedFileFormats = new List<SupportedFileFormats>();
            SpecificSettings = new List<ConvertTypeSettings>();
            GeneralSettings = new ConvertTypeSettings();
        }

        #region Properties

        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Default conversion settings used for every selected file format that has no format-specific override.")]
        public ConvertTypeSettings GeneralSettings { get; set; }
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Per-file-format conversion overrides. Formats without an override use GeneralSettings.")]
        public List<ConvertTypeSettings> SpecificSettings { get; set; }
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("File formats selected for conversion by this profile.")]
        public List<SupportedFileFormats> SelectedFileFormats { get; set; }
        public SupportedFileFormats ActiveFileFormat { get; set; }
        /// <summary>
        /// Computed again on every read, so changing ActiveFileFormat changes which settings object
        /// comes back.
        /// </summary>
        public ConvertTypeSettings ActiveSettings { get { return GetConvertTypeSettings(ActiveFileFormat); } }

        #endregion

        #region Public methods

        /// <summary>
        /// If two overrides share a format, the first in list order wins. A format with no override
        /// gets the GeneralSettings instance itself, so changes made to the result affect every
        /// format that has no override.
        /// </summary>
        public ConvertTypeSettings GetConvertTypeSettings(SupportedFileFormats fileFormat)
        {
            var specSettings = SpecificSettings.FirstOrDefault(p => p.FileFormat == fileFormat);
            if (specSettings == null)
            {
                return GeneralSettings;
            }
            else
            {
                return specSettings;
            }
        }

        /// <summary>
        /// Unlike GetConvertTypeSettings, this returns null when the format has no override.
        /// </summary>
        public ConvertTypeSettings GetSpecificSettings(SupportedFileFormats fileFormat)
        {
            return SpecificSettings.FirstOrDefault(p => p.FileFormat == fileFormat);
        }

        public bool IsSpecificSettings(SupportedFileFormats fileFormat)
        {
            return SpecificSettings.FirstOrDefault(p => p.FileFormat == fileFormat) != null;
        }

        /// <summary>
        /// Adds an override that starts as a PDF conversion. There is no duplicate check: a second
        /// call for the same format adds an entry that lookups never reach, because the first match
        /// always wins.
        /// </summary>
        public void AddSpecificSettings(SupportedFileFormats fileFormat)
        {
            this.SpecificSettings.Add(new ConvertTypeSettings { FileFormat = fileFormat });
        }

        /// <summary>
        /// Removes only the first matching override. First throws InvalidOperationException when
        /// the format has no override.
        /// </summary>
        public void RemoveSpecificSettings(SupportedFileFormats fileFormat)
        {
            this.SpecificSettings.Remove(SpecificSettings.First(p => p.FileFormat == fileFormat));
        }
        #endregion

        #region Fileformat overriden methods

        /// <summary>
        /// Saving an object to XML Document.
        /// </summary>
        /// <param name="xml">Xml document.</param>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type's full name, so a subclass would write a
            // different element name.
            XmlElement node = xml.CreateElement(this.GetType().FullName);
            node = base.SaveBaseToXml(xml, node);
            XmlElement subNode = xml.CreateElement("SelectedFileFormats");
            // Formats are written as integers joined by semicolons; for example, formats 2, 5 and
            // -1 become "2;5;-1".
            subNode.InnerText = string.Join(";", SelectedFileFormats.Select(p => (int)p));
            node.AppendChild(subNode);
            //General
            XmlNode sc1 = xml.CreateElement("GeneralSettings");
            // Each ConvertTypeSettings writes an element named ConvertTypeSettings, which is
            // exactly the path that LoadFromXml selects under GeneralSettings and under
            // SpecificSettings.
            sc1.AppendChild(this.GeneralSettings.SaveToXml(xml));
            node.AppendChild(sc1);
            //Specific
            XmlNode sc2 = xml.CreateElement("SpecificSettings");
            foreach (ConvertTypeSettings cd in this.SpecificSettings)
                sc2.AppendChild(cd.SaveToXml(xml));
            node.AppendChild(sc2);
            return node;
        }

        /// <summary>
        /// Loading an object from XML Document.
        /// </summary>
        /// <param name="xn">Xml node.</param>
        /// <param name="optional">Optional value flag.</param>
        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            // The lists are cleared before they are refilled, so loading into an instance that is
            // already in use does not mix in old entries.
            base.LoadBaseToXml(xn);
            // A fresh PDF default replaces the old general settings before loading, so none of its
            // earlier values carry over.
            this.GeneralSettings = new ConvertTypeSettings();
            GeneralSettings.LoadFromXml(xn.SelectSingleNode("GeneralSettings/ConvertTypeSettings"), optional);
            this.SpecificSettings.Clear();
            XmlNodeList nList = xn.SelectNodes("SpecificSettings/ConvertTypeSettings");
            foreach (XmlNode child in nList)
            {
                this.SpecificSettings.Add(new ConvertTypeSettings().LoadFromXml(child, optional));
            }
            this.SelectedFileFormats.Clear();
            // RemoveEmptyEntries skips empty parts, so "2;;5" yields two formats and an empty
            // string yields none. Each part must be an integer, or int.Parse throws
            // FormatException.
            var intStr = SettingsLoader.LoadString(xn, "SelectedFileFormats", optional).Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var i in intStr)
            {
                // The cast has no range check, so numbers that are not defined members are still
                // added to the list.
                this.SelectedFileFormats.Add((SupportedFileFormats)int.Parse(i));
            }
            return this;
        }

        /// <summary>
        /// Loads the used profiles.
        /// </summary>
        public void LoadProfilesToObject()
        {
            // Each settings object, starting with the general one, resolves the profiles it
            // references; for example, JpegSettings fetches its compression profile here.
            this.GeneralSettings.LoadProfilesToObject();

            this.SpecificSettings.ForEach(p => p.LoadProfilesToObject());
        }

        /// <summary>
        /// Validates all properties within this object.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            // Results list the general settings first, then each override in list order.
            var results = new List<ValidateResult>();
            results.AddRange(this.GeneralSettings.Validate(null));
            this.SpecificSettings.ForEach(p => results.AddRange(p.Validate(null)));
            // Format value -1 is the 'Other' type named in the message. It is accepted only when
            // the settings that apply to it, its override or else GeneralSettings, use script
            // conversion.
            if (SelectedFileFormats.Contains((SupportedFileFormats)(-1)) && GetConvertTypeSettings((SupportedFileFormats)(-1)).ConversionFormat != ConversionFormats.Script)
            {
                results.Add(new ValidateResult("File type 'Other' can only be used with a script conversion"));
            }

            return results;
        }

        /// <summary>
        /// Store local objects and delete the references.
        /// </summary>
        public override void StoreItems()
        {
            // Only ActiveTypeSettings is stored for each entry. Entries with conversion format
            // None have none and are skipped.
            this.GeneralSettings.ActiveTypeSettings?.StoreItems();
            foreach (ConvertTypeSettings sp in this.SpecificSettings)
            {
                sp.ActiveTypeSettings?.StoreItems();
            }
        }

        /// <summary>
        /// Restores stored objects.
        /// </summary>
        public override void UnStoreItems()
        {
            this.GeneralSettings.ActiveTypeSettings?.UnStoreItems();
            foreach (ConvertTypeSettings sp in this.SpecificSettings)
            {
                sp.ActiveTypeSettings?.UnStoreItems();
            }
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // The same paste logic is applied to the general settings and to every override, in
            // list order.
            UpdateTypeSettings(this.GeneralSettings.ActiveTypeSettings, logic);
            foreach (ConvertTypeSettings sp in this.SpecificSettings)
            {
                UpdateTypeSettings(sp.ActiveTypeSettings, logic);
            }
        }

        private void UpdateTypeSettings(TypeSettings typeSettings, RulePasteLogic logic)
        {
            if (typeSettings == null)
                return;

            // The pattern match makes script settings receive the call through the ScriptSettings
            // type. Every other kind goes through TypeSettings.
            if (typeSettings is ScriptSettings scriptTypeSettings)
            {
                scriptTypeSettings.UpdateFromStored(logic);
            }
            else
            {
                typeSettings.UpdateFromStored(logic);
            }
        }

        /// <summary>
        /// Lazily yields the child components of the general settings, then those of each override
        /// in list order. Components that appear in more than one entry are yielded more than once.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if(this.GeneralSettings.ActiveTypeSettings != null)
                foreach (var c in this.GeneralSettings.ActiveTypeSettings.GetChildComponents())
                    yield return c;
            foreach(var specificSetting in this.SpecificSettings)
            {
                if (specificSetting.ActiveTypeSettings != null)
                    foreach (var c in specificSetting.ActiveTypeSettings.GetChildComponents())
                        yield return c;
            }
        }

        public override bool HasComponentId(Guid id)
        {
            // Stops at the first entry that reports the id. A null ActiveTypeSettings counts as
            // not having it.
            if (this.GeneralSettings.ActiveTypeSettings?.HasComponentId(id) ?? false)
                return true;
            foreach (var specificSetting in this.SpecificSettings)
            {
                if (specificSetting.ActiveTypeSettings?.HasComponentId(id) ?? false)
                    return true;
            }
            return false;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Unlike HasComponentId, this does not stop early: every entry gets the replacement.
            this.GeneralSettings.ActiveTypeSettings?.ReplaceComponentId(oldId, newId);
            foreach (var specificSetting in this.SpecificSettings)
            {
                specificSetting.ActiveTypeSettings?.ReplaceComponentId(oldId, newId);
            }
        }
        #endregion
    }
}
