using Brateria.Enterprise.Activities.DuplicateRemoval.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes
{
    /// <summary>
    /// Base class for duplicate removal types. Derived classes implement specific duplicate detection strategies
    /// (e.g., exact match) and define the properties and validation logic for those strategies.
    /// </summary>
    [Serializable]
    public abstract class DupRemovalTypeBase : ActivityProcessType
    {
        protected DupRemovalTypeBase()
        {
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element name must stay "ActivityProcessType" because
            // DupRemovalSettings.LoadFromXml finds the node by it. Type holds the class's full
            // name, so renaming or moving a subclass changes what is saved.
            var xnMain = xml.CreateElement("ActivityProcessType");
            var element = xml.CreateElement("Type");
            element.InnerText = GetType().FullName;
            xnMain.AppendChild(element);
            return xnMain;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base holds no state, so there is nothing to read.
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        public override void StoreItems()
        {
        }

        public override void UnStoreItems()
        {
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
        }
    }
}
