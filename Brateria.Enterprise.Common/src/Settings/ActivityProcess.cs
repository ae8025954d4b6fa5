/*
 * Defines abstract settings bases for activity process kinds, plus static helpers for lists of
 * settings objects. Each subclass calls base.SaveToXml to get one shared "ActivityProcessType"
 * element and appends its own fields to it, then reads them back through SettingsLoader and
 * reports problems as ValidateResult lists. The copy-paste members of IItemsCopyPaste are no-ops
 * in the base. The locator and classifier variants expose a held locator as a child component and
 * match or replace by LocatorId. The pattern variant forwards these calls to its IPattern.
 * BaseItemsCollection looks up settings objects by id, inserts or replaces them in a typed list,
 * and writes static list properties to XML.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;
using System.Linq;
using System.Reflection;

namespace Brateria.Enterprise.Common.Settings
{
    #region ActivityProcess
    /// <summary>
    /// Base defaults: no fields to write or read, nothing to validate, no children and no component
    /// ids, so a subclass only overrides what it holds.
    /// </summary>
    [Serializable]
    public abstract class ActivityProcessType : IItemsCopyPaste
    {
        /// <summary>
        /// Returns a fresh empty element that every override extends, so all kinds share the same
        /// root element name.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            return xml.CreateElement("ActivityProcessType");
        }

        /// <summary>
        /// Reads nothing and returns this, so overrides can call it first and then fill their own
        /// fields.
        /// </summary>
        public virtual ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            return this;
        }

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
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
            // An empty sequence rather than null, so callers can enumerate children without a null
            // check.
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
    public abstract class ActivityProcessTypeLocator : ActivityProcessType
    {
        public abstract ILocator Locator { get; set; }
        /// <summary>
        /// Protected backing field; code that writes it directly bypasses the Guid.Empty check in
        /// the setter.
        /// </summary>
        protected Guid locatorId;
        public Guid LocatorId
        {
            get
            {
                return locatorId;
            }
            set
            {
                // Guid.Empty is ignored, so the previous id survives; if SettingsLoader.LoadGuid
                // yields Guid.Empty, the id set before loading stays.
                if (!value.Equals(Guid.Empty))
                {
                    locatorId = value;
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeActivitProcessType = base.SaveToXml(xml);
            XmlElement xeNode = xml.CreateElement("LocatorId");
            // Written in Guid's default "D" form, 32 hex digits in hyphenated groups.
            xeNode.InnerText = LocatorId.ToString();
            xeActivitProcessType.AppendChild(xeNode);
            return xeActivitProcessType;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            return this;
        }

        //export this field to prevent that the field gets lost when it is used by child components with 2 references
        public ILocator StoredLocator { get; set; }

        public override void StoreItems()
        {
            // Only a set Locator is snapshotted; when Locator is null, StoredLocator keeps
            // whatever it held before.
            if (Locator != null)
            {
                StoredLocator = Locator;
                StoredLocator.StoreItems();
            }
        }

        public override void UnStoreItems()
        {
            // The locator's own UnStoreItems runs before the reference is dropped, so it can
            // release its stored items first.
            StoredLocator?.UnStoreItems();
            StoredLocator = null;
        }

        /// <summary>
        /// Yields the stored snapshot, not Locator, so nothing is yielded before StoreItems or
        /// after UnStoreItems.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredLocator != null)
            {
                yield return StoredLocator;
            }
        }

        public override bool HasComponentId(Guid id)
        {
            // Compares only the saved id, not any id on the locator object itself.
            return LocatorId == id;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Replacing with Guid.Empty has no effect, because the LocatorId setter ignores it.
            if (LocatorId == oldId)
            {
                LocatorId = newId;
            }
        }

        public override List<ValidateResult> Validate()
        {
            var lResults = new List<ValidateResult>();
            // Only the locator object is checked; an unset LocatorId alone produces no result.
            if (Locator == null)
            {
                lResults.Add(new ValidateResult("Locator pattern has no locator set"));
            }
            return lResults;
        }
    }

    /// <summary>
    /// Same locator handling as the locator variant, plus a MinConfidence threshold that is saved
    /// and loaded alongside LocatorId.
    /// </summary>
    [Serializable]
    public abstract class ActivityProcessTypeClassifier : ActivityProcessType
    {
        protected Guid locatorId;
        public abstract ILocator Locator { get; set; }


        public ActivityProcessTypeClassifier()
        {
            // Default 80 applies to new instances; LoadFromXml replaces it with whatever
            // SettingsLoader.LoadInteger returns.
            MinConfidence = 80;
        }

        public int MinConfidence { get; set; }
        public Guid LocatorId
        {
            get
            {
                return locatorId;
            }
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    locatorId = value;
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeActivitProcessType = base.SaveToXml(xml);
            XmlElement xeNode = xml.CreateElement("LocatorId");
            xeNode.InnerText = LocatorId.ToString();
            xeActivitProcessType.AppendChild(xeNode);
            // Reuses xeNode for the second child, so the element holds LocatorId followed by
            // MinConfidence.
            xeNode = xml.CreateElement("MinConfidence");
            xeNode.InnerText = MinConfidence.ToString();
            xeActivitProcessType.AppendChild(xeNode);
            return xeActivitProcessType;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            MinConfidence = SettingsLoader.LoadInteger(xnMain, "MinConfidence", optional);
            return this;
        }

        //export this field to prevent that the field gets lost when it is used by child components with 2 references
        public ILocator StoredLocator { get; set; }

        public override void StoreItems()
        {
            if (Locator != null)
            {
                StoredLocator = Locator;
                StoredLocator.StoreItems();
            }
        }

        public override void UnStoreItems()
        {
            StoredLocator?.UnStoreItems();
            StoredLocator = null;
        }
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredLocator != null)
            {
                yield return StoredLocator;
            }
        }

        public override bool HasComponentId(Guid id)
        {
            return LocatorId == id;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (LocatorId == oldId)
            {
                LocatorId = newId;
            }
        }

        public override List<ValidateResult> Validate()
        {
            var lResults = new List<ValidateResult>();
            if (Locator == null)
            {
                lResults.Add(new ValidateResult("Locator pattern has no locator set"));
            }
            return lResults;
        }
    }

    [Serializable]
    public abstract class ActivityProcessTypeScript : ActivityProcessType
    {
        public string ScriptClass { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeActivitProcessType = base.SaveToXml(xml);
            XmlElement xeScriptClass = xml.CreateElement("ScriptClass");
            xeScriptClass.InnerText = ScriptClass;
            xeActivitProcessType.AppendChild(xeScriptClass);
            return xeActivitProcessType;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            ScriptClass = SettingsLoader.LoadString(xnMain, "ScriptClass", optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var lResults = new List<ValidateResult>();
            // Null, empty or whitespace-only names all count as unset.
            if (String.IsNullOrWhiteSpace(this.ScriptClass))
            {
                lResults.Add(new ValidateResult("Script class not set"));
            }
            return lResults;
        }
    }

    [Serializable]
    public abstract class ActivityProcessTypeField : ActivityProcessType
    {
        public string ExtractionFieldName { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeActivitProcessType = base.SaveToXml(xml);
            XmlElement xeFieldName = xml.CreateElement("ExtractionFieldName");
            xeFieldName.InnerText = ExtractionFieldName;
            xeActivitProcessType.AppendChild(xeFieldName);
            return xeActivitProcessType;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            ExtractionFieldName = SettingsLoader.LoadString(xnMain, "ExtractionFieldName", optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var lResults = new List<ValidateResult>();
            // Null, empty or whitespace-only field names all count as unset.
            if (String.IsNullOrWhiteSpace(this.ExtractionFieldName))
            {
                lResults.Add(new ValidateResult("Extraction field not set"));
            }
            return lResults;
        }
    }

    /// <summary>
    /// Pattern must be assigned before SaveToXml, LoadFromXml, Validate or the store calls, which
    /// dereference it directly; only the child and id members tolerate a null Pattern.
    /// </summary>
    [Serializable]
    public abstract class ActivityProcessTypePattern : ActivityProcessType
    {
        public IPattern Pattern { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeActivitProcessType = base.SaveToXml(xml);
            xeActivitProcessType.AppendChild(Pattern.SaveToXml(xml));
            return xeActivitProcessType;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            // Reads the child node named "Pattern" under xnMain and lets the pattern load itself
            // from it.
            Pattern.LoadFromXml(xnMain.SelectSingleNode("Pattern"), optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var lResults = new List<ValidateResult>();
            lResults.AddRange(this.Pattern.Validate(null));
            return lResults;
        }

        public override void StoreItems()
        {
            Pattern.StoreItems();
        }

        public override void UnStoreItems()
        {
            Pattern.UnStoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            Pattern.UpdateFromStored(logic);
        }

        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (Pattern != null)
            {
                // Yields the pattern's children, not the pattern itself.
                foreach (var c in Pattern.GetChildComponents())
                {
                    yield return c;
                }
            }
        }

        public override bool HasComponentId(Guid id)
        {
            return Pattern != null && Pattern.HasComponentId(id);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            Pattern?.ReplaceComponentId(oldId, newId);
        }
    }
    #endregion

    [Serializable]
    public class BaseItemsCollection
    {
        private static readonly object _thisLock = new object();
        private static readonly List<KeyValuePair<Guid, Guid>> _duplicatedItems = new List<KeyValuePair<Guid, Guid>>();
        /// <summary>
        /// Returns the first item whose Id matches; with no match it falls back to the list's first
        /// item, e.g. an unknown id over [A, B] returns A. An empty list throws
        /// ArgumentOutOfRangeException at items[0].
        /// </summary>
        public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
        {
            lock (_thisLock)
            {
                var itms = items.Where(a => a.Id == id).ToList();
                if (itms.Count > 0)
                {
                    return itms[0];
                }
                return items[0];
            }
        }

        /// <summary>
        /// Three cases: a matching id with bSaveAsNew false replaces the stored item at its index;
        /// a matching id with bSaveAsNew true gives the item a new Guid and appends it; no match
        /// appends it unchanged. The returned id is the new Guid only in the second case.
        /// </summary>
        public static Guid SaveSettings<T>(ISettingsObject item, bool bSaveAsNew, System.Collections.IList itemsList) where T : ISettingsObject
        {
            // itemsList must really be a List<T>; otherwise list is null and the lookup below
            // throws.
            var list = itemsList as List<T>;

            if (list.Where(a => a.Id == item.Id).Count() > 0)
            {
                //Item already got an id set; store to the list, overwrite id's if necessary
                T source = list.Where(a => a.Id == item.Id).First();

                if (!bSaveAsNew)
                {
                    int intIndex = list.IndexOf(source);
                    // Replaces in place, so the item keeps the list position of the one it
                    // overwrites.
                    list[intIndex] = (T)item;
                }
                else
                {
                    // A fresh id keeps the copy from colliding with the source it was loaded from.
                    item.Id = Guid.NewGuid();
                    list.Add((T)item);
                }

            }
            else
            {
                //no matching id found, so it should be a new item to add to the list
                list.Add((T)item);
            }
            return item.Id;
        }

        /// <summary>
        /// Writes one element per property whose name does not start with "All", named after the
        /// property and holding each list entry's SaveToXml output. GetValue(null) requires static
        /// properties. A non-list value produces an empty element, and an entry that is not an
        /// ISettingsObject throws InvalidCastException.
        /// </summary>
        public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems, IEnumerable<PropertyInfo> props)
        {
            PropertyInfo[] propArray = System.Array.Empty<PropertyInfo>();
            var propCollection = props.Where(p => !p.Name.StartsWith("All"));
            // Reuses the sequence directly when it is already an array, otherwise materializes it
            // once.
            propArray = propCollection as PropertyInfo[] ?? propCollection.ToArray();

            foreach (PropertyInfo propInfo in propArray)
            {
                var propValue = propInfo.GetValue(null);
                var list = propValue as System.Collections.IList;
                object[] prop;
                if (list != null)
                {
                    prop = new object[list.Count];
                    int count = 0;
                    foreach (var item in list)
                    {
                        prop[count] = item;
                        count++;
                    }
                }
                else
                {
                    prop = new object[] { };
                }

                XmlElement xeChild = xml.CreateElement(propInfo.Name);
                foreach (ISettingsObject oItem in prop)
                {
                    var xn = oItem.SaveToXml(xml);
                    xeChild.AppendChild(xn);
                }
                xnNodeItems.AppendChild(xeChild);
            }
            // Returns the same document that was passed in; the elements are appended under
            // xnNodeItems.
            return xml;
        }
    }
}
