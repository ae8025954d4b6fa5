/*
 * Defines the settings base shared by every inventory action, together with the settings of the
 * fast inventory scan. The base class supplies no-op defaults for XML persistence, validation and
 * the IItemsCopyPaste hooks, and it names its XML element after the runtime type.
 * InventoryFastSettings adds the scan root, three flags, an optional process name and a reference
 * by id to an excluded-folders dictionary. It can snapshot that dictionary into a stored copy so
 * the reference still resolves after copy and paste.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Inventory.Settings
{
    [Serializable]
    public class InventoryActionSettings : IItemsCopyPaste
    {
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // InventorySettings finds this element on load by the action object's short type name,
            // so renaming a subclass leaves XML saved under another name unread.
            return xml.CreateElement(GetType().Name);
        }

        public virtual InventoryActionSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            return this;
        }

        public virtual List<ValidateResult> Validate()
        {
            // Returns a new list on each call, so derived classes can append their own messages to
            // it.
            return [];
        }

        public virtual void StoreItems()
        {
        }

        public virtual void UnStoreItems()
        {
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            return Array.Empty<IItemsCopyPaste>();
        }

        public virtual bool HasComponentId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceComponentId(Guid oldId, Guid newId)
        {
        }
    }

    [Serializable]
    public class InventoryFastSettings : InventoryActionSettings
    {
        public Guid ExcludedFoldersDictionaryId { get; set; }
        public Dictionary? StoredExcludedFoldersDictionary { get; set; }

        /// <summary>
        /// Resolution order: an empty id gives null; a stored copy whose Id matches wins; otherwise
        /// the id is looked up in DatabasesCollection, and anything that is not a Dictionary yields
        /// null. The property is kept out of JSON, where only the id and the stored copy are
        /// written.
        /// </summary>
        [JsonIgnore]
        public Dictionary? ExcludedFoldersDictionary =>
            ExcludedFoldersDictionaryId != Guid.Empty
                ? StoredExcludedFoldersDictionary?.Id == ExcludedFoldersDictionaryId
                    ? StoredExcludedFoldersDictionary
                    : DatabasesCollection.GetItem(ExcludedFoldersDictionaryId) as Dictionary
                : null;

        public override void StoreItems()
        {
            // Snapshots the resolved dictionary so it travels with the settings during copy and
            // paste.
            StoredExcludedFoldersDictionary = ExcludedFoldersDictionary;
        }

        public override void UnStoreItems()
        {
            StoredExcludedFoldersDictionary = null;
        }

        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // Yields nothing when the id is empty or does not resolve.
            if (ExcludedFoldersDictionary is { } dictionary)
            {
                yield return dictionary;
            }
        }

        public override bool HasComponentId(Guid id)
        {
            // An empty id is never reported as a match.
            return id != Guid.Empty && ExcludedFoldersDictionaryId == id;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (ExcludedFoldersDictionaryId == oldId)
            {
                ExcludedFoldersDictionaryId = newId;
            }
        }

        public string? RootFolder { get; set; }
        public bool IsImportRecursive { get; set; }
        public bool RetryErrorFolders { get; set; }
        public bool RescanProcessedFolders { get; set; }
        public string? ProcessName { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement xn = xml.CreateElement(nameof(RootFolder));
            xn.InnerText = RootFolder ?? string.Empty;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(IsImportRecursive));
            xn.InnerText = IsImportRecursive.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(RetryErrorFolders));
            xn.InnerText = RetryErrorFolders.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(RescanProcessedFolders));
            xn.InnerText = RescanProcessedFolders.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(ExcludedFoldersDictionaryId));
            xn.InnerText = ExcludedFoldersDictionaryId.ToString();
            xnMain.AppendChild(xn);

            // Omitted when null; on load a missing element reads back as null, so null survives a
            // round trip.
            if (ProcessName != null)
            {
                xn = xml.CreateElement(nameof(ProcessName));
                xn.InnerText = ProcessName;
                xnMain.AppendChild(xn);
            }

            return xnMain;
        }

        public override InventoryActionSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Every field is loaded as optional regardless of the optional argument, so a missing
            // element does not fail the load.
            RootFolder = SettingsLoader.LoadString(xnMain, nameof(RootFolder), true);
            IsImportRecursive = SettingsLoader.LoadBoolean(xnMain, nameof(IsImportRecursive), true);
            RetryErrorFolders = SettingsLoader.LoadBoolean(xnMain, nameof(RetryErrorFolders), true);
            RescanProcessedFolders = SettingsLoader.LoadBoolean(xnMain, nameof(RescanProcessedFolders), true);
            ExcludedFoldersDictionaryId = SettingsLoader.LoadGuid(xnMain, nameof(ExcludedFoldersDictionaryId), true);
            ProcessName = xnMain.SelectSingleNode(nameof(ProcessName))?.InnerText;
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var ret = base.Validate();
            if (string.IsNullOrWhiteSpace(RootFolder))
            {
                ret.Add(new ValidateResult("RootFolder not set"));
            }

            try
            {
                // Called only to find out whether the exclusion settings are usable. An
                // InvalidOperationException becomes a validation message, while other exceptions
                // propagate to the caller.
                Services.FolderExclusionMatcher.Load(this);
            }
            catch (InvalidOperationException ex)
            {
                ret.Add(new ValidateResult(ex.Message));
            }

            return ret;
        }
    }
}
