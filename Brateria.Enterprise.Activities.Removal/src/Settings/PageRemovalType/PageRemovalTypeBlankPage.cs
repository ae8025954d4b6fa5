/*
 * Page-selection settings for blank-page removal, wrapping a BlankPageRemoval object from the
 * image-cleanup settings. Its XML nests the BlankPageRemoval element inside the base element. The
 * store, unstore and update-from-stored calls each run the base step first and then forward to
 * that object.
 */
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;

[Serializable]
public class PageRemovalTypeBlankPage : ActivityProcessType
{
    public PageRemovalTypeBlankPage()
    {
        BlankPageRemoval = new();
    }

    public BlankPageRemoval BlankPageRemoval { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xeMain = base.SaveToXml(xml);
        xeMain.AppendChild(BlankPageRemoval.SaveToXml(xml));

        return xeMain;
    }

    public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        // The loaded object replaces the current one; the as cast gives null if LoadFromXml
        // returns a different type.
        BlankPageRemoval = BlankPageRemoval.LoadFromXml(xnMain.SelectSingleNode("BlankPageRemoval"), optional) as BlankPageRemoval;

        return this;
    }
    public override void StoreItems()
    {
        base.StoreItems();
        BlankPageRemoval.StoreItems();
    }
    public override void UnStoreItems()
    {
        base.UnStoreItems();
        BlankPageRemoval.UnstoreItems();
    }
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        base.UpdateFromStored(logic);
        BlankPageRemoval.UpdateFromStored(logic);
    }
}
