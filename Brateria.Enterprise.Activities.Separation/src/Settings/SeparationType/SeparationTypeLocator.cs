/*
 * Locator-based separation strategy that refers to a locator by id instead of holding it, and
 * looks it up in the global LocatorsCollection on every read. It adds a SeparateOnValueChange flag
 * to the base XML. On paste, it puts the stored locator into the global collection according to
 * the chosen paste logic.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using System;

namespace Brateria.Enterprise.Activities.Separation.Settings.SeparationType
{
    [System.Serializable]
    public class SeparationTypeLocator : ActivityProcessTypeLocator
    {
        public override ILocator Locator
        {
            get
            {
                // Guid.Empty means no locator is set; assigning null through the setter stores
                // Guid.Empty.
                if (!locatorId.Equals(Guid.Empty))
                {
                    return LocatorsCollection.GetItem(locatorId);
                }
                return null;
            }
            set
            {
                locatorId = value != null ? value.Id : Guid.Empty;
            }
        }

        public bool SeparateOnValueChange { get; set; }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // Keep and Duplicate both add the stored locator, differing only in the flag passed,
            // and point this strategy at its id. Overwrite replaces the global entry and leaves
            // the id unchanged. Any other value changes nothing here, but the stored locator's own
            // update still runs.
            if (StoredLocator != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.Keep:
                        LocatorsCollection.AddItemGlobal(StoredLocator as BaseLocator, false);
                        this.LocatorId = StoredLocator.Id;
                        break;
                    case RulePasteLogic.Duplicate:
                        LocatorsCollection.AddItemGlobal(StoredLocator as BaseLocator, true);
                        this.LocatorId = StoredLocator.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        LocatorsCollection.ReplaceItemGlobal(StoredLocator as BaseLocator);
                        break;
                }
                StoredLocator.UpdateFromStored(logic);
            }
        }

        public override List<ValidateResult> Validate()
        {
            var results = new List<ValidateResult>();
            // Because Locator looks the id up in the collection, this fails both when no id is set
            // and when the id does not resolve; base validation is not called.
            if (Locator == null) results.Add(new ValidateResult("Separation locator type has no valid locator set"));

            return results;
        }
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnActivityType = base.SaveToXml(xml);
            var xnSeparateOnValueChange = xml.CreateElement("SeparateOnValueChange");
            xnSeparateOnValueChange.InnerText = this.SeparateOnValueChange.ToString();
            xnActivityType.AppendChild(xnSeparateOnValueChange);


            return xnActivityType;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            SeparateOnValueChange = SettingsLoader.LoadBoolean(xnMain, "SeparateOnValueChange", optional);

            return this;
        }
    }
}
