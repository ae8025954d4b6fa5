/*
 * Sort-activity profile: an ordered list of SortField keys, plus where unsortable documents go and
 * which level of the document tree is reordered. It writes the key list and the three scalar
 * settings under one element named after the runtime type, and reloads them in the same shape.
 * Validation, store/unstore and component-id lookups are forwarded to each SortField and combined
 * with the base profile's own handling. This makes the formatter references held by keys visible
 * to copy-paste logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Settings;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using OE = Brateria.Enterprise;
using Brateria.Enterprise.Common.ConfigurationMetadata;

namespace Brateria.Enterprise.Activities.Sort.Settings
{
    [Serializable]
    public class SortSettings : SettingsProfile
    {
        public SortSettings()
        {
            Fields = new List<SortField>();
        }

        [ConfigurationHelp("Ordered sort keys. Earlier entries are evaluated before later entries.")]
        public List<SortField> Fields { get; set; }

        [ConfigurationHelp("Places documents without a sortable value before or after the sorted documents.")]
        public UnsortedLocations UnsortedLocation { get; set; }

        [ConfigurationHelp("Number of parent levels above the current document at which sorting is applied.")]
        public int ParentLevel { get; set; }

        [ConfigurationHelp("Sorts within each direct parent instead of combining documents from different parents into one sort scope.")]
        public bool SortInDirectParent { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type's full name, and the element
            // SaveBaseToXml returns is the one the keys and settings are appended to.
            var xeMain = xml.CreateElement(this.GetType().FullName);
            xeMain = SaveBaseToXml(xml, xeMain);

            XmlNode xnFields = xml.CreateElement("Fields");
            xeMain.AppendChild(xnFields);
            // Keys are written in list order, which is also their priority when sorting.
            foreach (var sortField in Fields)
            {
                xnFields.AppendChild(sortField.SaveToXml(xml));
            }

            XmlElement xe;
            xe = xml.CreateElement("UnsortedLocation");
            xe.InnerText = ((int)this.UnsortedLocation).ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("ParentLevel");
            xe.InnerText = this.ParentLevel.ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("SortInDirectParent");
            // bool.ToString writes True or False.
            xe.InnerText = this.SortInDirectParent.ToString();
            xeMain.AppendChild(xe);

            return xeMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);

            var xnlFields = xnMain.SelectNodes("Fields/Field");
            // Clearing first means a repeated load replaces the keys instead of appending to them.
            Fields.Clear();
            foreach (XmlNode xn in xnlFields)
            {
                // Each Field element is read into a new SortField, so no state carries over
                // between keys.
                var field = new SortField();
                Fields.Add(field.LoadFromXml(xn, optional));
            }

            this.UnsortedLocation = (UnsortedLocations)SettingsLoader.LoadInteger(xnMain, "UnsortedLocation", optional);
            this.ParentLevel = SettingsLoader.LoadInteger(xnMain, "ParentLevel", optional);
            this.SortInDirectParent = SettingsLoader.LoadBoolean(xnMain, "SortInDirectParent", optional);
            return this;
        }

        public override List<OE.Common.Interfaces.ValidateResult> Validate()
        {
            var ret = new List<OE.Common.Interfaces.ValidateResult>();
            foreach (var field in Fields)
            {
                // Keys are validated without parent ids, so each result receives null as its
                // parent list.
                ret.AddRange(field.Validate(null));
            }
            return ret;
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            foreach (var field in Fields)
            {
                field.UpdateFromStored(logic);
            }
        }

        public override void StoreItems()
        {
            foreach (var field in Fields)
            {
                field.StoreItems();
            }
        }
        public override void UnStoreItems()
        {
            foreach (var field in Fields)
            {
                field.UnStoreItems();
            }
        }

        /// <summary>
        /// Yields the base profile's components first, then each key's stored formatter; keys
        /// contribute nothing unless StoreItems has run.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var item in base.GetChildComponents())
            {
                yield return item;
            }

            foreach (var field in Fields)
            {
                foreach (var item in field.GetChildComponents())
                {
                    yield return item;
                }
            }
        }

        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id))
            {
                return true;
            }
            // A match on any key's formatter id counts, even when the base profile does not know
            // the id.
            return Fields.Any(p => p.FormatterId.Equals(id));
        }
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
            // Every key using oldId is repointed; a newId of Guid.Empty is dropped by the
            // FormatterId setter.
            foreach (var field in Fields.Where(p => p.FormatterId.Equals(oldId)))
            {
                field.FormatterId = newId;
            }
        }
    }
}
