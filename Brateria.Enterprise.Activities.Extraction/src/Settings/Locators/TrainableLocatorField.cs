/*
 * Holds one field of the trainable locator: which locator finds it, how its alternatives are
 * picked and merged, the margins around a fixed zone, and the Results written during extraction.
 * The locator is kept only as an id and resolved on every read of Locator, through the static
 * GetLocator handler when one is attached and LocatorsCollection otherwise. SaveToXml and
 * LoadFromXml use the same element names under a Field element. The copy-paste members hold the
 * resolved locator in StoredLocator between StoreItems and UnStoreItems.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class TrainableLocatorField : ITrainableLocatorField, ILocatorField, IValidate, IItemsCopyPaste
    {
        /// <summary>
        /// Guid.Empty means no locator; the LocatorId setter never writes it, and only assigning
        /// null to Locator does.
        /// </summary>
        private Guid _locatorId;

        /// <summary>
        /// Static and separate from the event of the same name on TrainableLocator, so each must be
        /// attached on its own.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        /// <summary>
        /// Defaults: one alternative, the first one since the index is 1-based, ';' between merged
        /// values, margin 2 on each axis, an empty Results list and a new random Id.
        /// </summary>
        public TrainableLocatorField()
        {
            MaxAlternatives = 1;
            AlternativeIndex = 1;
            MergeChars = ";";
            MarginX = 2;
            MarginY = 2;
            Results = new List<IAlternative>();
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// 1 picks one alternative, 0 merges all from AlternativeIndex on, and larger values end
        /// the merge at that list position.
        /// </summary>
        public int MaxAlternatives { get; set; }

        /// <summary>
        /// 1-based position of the chosen alternative in the locator's result list.
        /// </summary>
        public int AlternativeIndex { get; set; }

        public string DefaultValue { get; set; }

        public string MergeChars { get; set; }

        /// <summary>
        /// Subtracted from the zone's start and added on both sides, so a margin of 2 grows the
        /// zone width by 4.
        /// </summary>
        public int MarginX { get; set; }

        public int MarginY { get; set; }

        public bool IsFixedZone { get; set; }
        public bool IsAutoTrain { get; set; }

        /// <summary>
        /// TrainableLocator.Execute replaces this with a new list before each run and then fills
        /// it.
        /// </summary>
        public List<IAlternative> Results { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain = xml.CreateElement(@"Field");

            XmlElement xmlElement;

            xmlElement = xml.CreateElement("Id");
            xmlElement.InnerText = Id.ToString();
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("Name");
            xmlElement.InnerText = Name;
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("DefaultValue");
            xmlElement.InnerText = DefaultValue;
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("MaxAlternatives");
            xmlElement.InnerText = MaxAlternatives.ToString();
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("AlternativeIndex");
            xmlElement.InnerText = AlternativeIndex.ToString();
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("LocatorId");
            xmlElement.InnerText = LocatorId.ToString();
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("MergeChars");
            xmlElement.InnerText = MergeChars;
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("MarginX");
            xmlElement.InnerText = MarginX.ToString();
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("MarginY");
            xmlElement.InnerText = MarginY.ToString();
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("IsFixedZone");
            xmlElement.InnerText = IsFixedZone.ToString();
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("IsAutoTrain");
            xmlElement.InnerText = IsAutoTrain.ToString();
            xeMain.AppendChild(xmlElement);

            return xeMain;
        }

        /// <summary>
        /// An empty LocatorId in the XML keeps the current id, because the LocatorId setter ignores
        /// Guid.Empty.
        /// </summary>
        public virtual ITrainableLocatorField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
            MaxAlternatives = SettingsLoader.LoadInteger(xnMain, "MaxAlternatives", optional);
            AlternativeIndex = SettingsLoader.LoadInteger(xnMain, "AlternativeIndex", optional);
            MergeChars = SettingsLoader.LoadString(xnMain, "MergeChars", optional);
            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            MarginX = SettingsLoader.LoadInteger(xnMain, "MarginX", optional);
            MarginY = SettingsLoader.LoadInteger(xnMain, "MarginY", optional);
            IsFixedZone = SettingsLoader.LoadBoolean(xnMain, "IsFixedZone", optional);
            IsAutoTrain = SettingsLoader.LoadBoolean(xnMain, "IsAutoTrain", optional);

            return this;
        }

        #region ITrainableLocatorField implementation

        public Guid LocatorId
        {
            get { return _locatorId; }
            set
            {
                // Assigning Guid.Empty does nothing; assigning null to Locator is the way to clear
                // it.
                if (!value.Equals(Guid.Empty))
                {
                    _locatorId = value;
                }
            }
        }

        public ILocator Locator
        {
            // Resolved on every read with no caching.
            get
            {
                if (_locatorId.Equals(Guid.Empty)) return null;

                if (GetLocator != null)
                {
                    return GetLocator(_locatorId);
                }
                else
                {
                    return LocatorsCollection.GetItem(_locatorId);
                }
            }
            set
            {
                if (value == null)
                {
                    _locatorId = Guid.Empty;
                    return;
                }

                _locatorId = value.Id;
            }
        }
        #endregion

        #region ICopyPaste implementation

        /// <summary>
        /// Set by StoreItems and cleared by UnStoreItems; GetChildComponents yields it only while
        /// it is set.
        /// </summary>
        internal BaseLocator StoredLocator { get; set; }

        /// <summary>
        /// Keeps the resolved locator and has it store its own child items.
        /// </summary>
        public void StoreItems()
        {
            if (Locator != null)
            {
                StoredLocator = Locator as BaseLocator;
                StoredLocator.StoreItems();
            }
        }

        public void UnStoreItems()
        {
            StoredLocator?.UnStoreItems();
            StoredLocator = null;
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredLocator != null)
            {
                yield return StoredLocator;
            }
        }

        /// <summary>
        /// Compares only the locator id, not this field's own Id.
        /// </summary>
        public bool HasComponentId(Guid id)
        {
            return LocatorId == id;
        }

        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (LocatorId == oldId) LocatorId = newId;
        }

        /// <summary>
        /// Adds one message when Locator resolves to null, which includes the case where no locator
        /// id is set.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> res = new List<ValidateResult>();

            if (Locator == null)
            {
                res.Add(new ValidateResult($"Field '{Name}' has no valid locator set"));
            }

            return res;
        }
        #endregion
    }
}
