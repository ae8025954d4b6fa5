/*
 * Settings for removing pages from a document's media. Assigning PageRemovalType replaces
 * PageRemovalTypeObject with a fresh default object of the matching class, so the enum and the
 * object stay paired, and any configuration on the previous object is discarded. Saving writes the
 * type as an integer, the child object's element and the empty-media choice. Loading sets the type
 * first, so the child object exists before its node is read into it. Copy-paste and component-id
 * calls are forwarded to the child, and the blank-page cleanup settings id gets extra handling.
 */
using Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Removal.Settings;

[Serializable]
public class PageRemovalSettings : ObjectRemovalSettings
{
    public PageRemovalSettings()
    {
        PageRemovalType = PageRemovalTypes.Fixed;
    }

    public string PageRemovalTypeString
    {
        get
        {
            return PageRemovalType.ToString();
        }
        set
        {
            // Enum.Parse accepts member names and numeric strings; an unknown name throws
            // ArgumentException. A numeric string such as "7" parses, but the setter then reaches
            // its default branch and throws.
            PageRemovalType = (PageRemovalTypes)Enum.Parse(typeof(PageRemovalTypes), value);
        }
    }

    PageRemovalTypes _pageRemovalType;
    public PageRemovalTypes PageRemovalType
    {
        get
        {
            return _pageRemovalType;
        }
        set
        {
            _pageRemovalType = value;
            switch (_pageRemovalType)
            {
                case PageRemovalTypes.Locator:
                    PageRemovalTypeObject = new PageRemovalTypeLocator();
                    break;
                case PageRemovalTypes.Fixed:
                    PageRemovalTypeObject = new PageRemovalTypeFixed();
                    break;
                case PageRemovalTypes.Complex:
                    PageRemovalTypeObject = new PageRemovalTypePattern();
                    break;
                case PageRemovalTypes.Blank:
                    PageRemovalTypeObject = new PageRemovalTypeBlankPage();
                    break;
                default:
                    // Reached only for values outside the four defined members, such as an
                    // unrecognized integer read from XML.
                    throw new Exception("Unknown page removal type: " + _pageRemovalType.ToString());
            }
        }
    }
    public ActivityProcessType PageRemovalTypeObject { get; set; }

    public EmptyMediaHandling EmptyMediaHandling { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xeMain = base.SaveToXml(xml);

        XmlElement xeTemp = xml.CreateElement("PageRemovalType");
        // Saved as the numeric value, for example Blank as 1, so the member order in
        // PageRemovalTypes is part of the stored format.
        xeTemp.InnerText = ((int)PageRemovalType).ToString();
        xeMain.AppendChild(xeTemp);

        xeMain.AppendChild(PageRemovalTypeObject.SaveToXml(xml));

        xeTemp = xml.CreateElement("EmptyMediaHandling");
        xeTemp.InnerText = ((int)EmptyMediaHandling).ToString();
        xeMain.AppendChild(xeTemp);

        return xeMain;
    }
    public override ObjectRemovalSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        // Assigning the type builds a new default child object before the ActivityProcessType node
        // is read into it below; if that node is absent, the child keeps its defaults.
        PageRemovalType = (PageRemovalTypes)SettingsLoader.LoadInteger(xnMain, "PageRemovalType", optional);
        EmptyMediaHandling = (EmptyMediaHandling)SettingsLoader.LoadInteger(xnMain, "EmptyMediaHandling", optional);
        XmlNode xn;

        xn = xnMain.SelectSingleNode("ActivityProcessType");
        if (xn != null)
            PageRemovalTypeObject.LoadFromXml(xn, optional);

        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var lsResult = new List<ValidateResult>();
        // Only the child object's results are returned; EmptyMediaHandling adds no checks.
        lsResult.AddRange(PageRemovalTypeObject.Validate());

        return lsResult;
    }

    public override void StoreItems()
    {
        // Unlike UnStoreItems and UpdateFromStored, this skips the base call, which is empty in
        // ObjectRemovalSettings.
        PageRemovalTypeObject.StoreItems();
    }
    public override void UnStoreItems()
    {
        base.UnStoreItems();
        PageRemovalTypeObject.UnStoreItems();
    }
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        base.UpdateFromStored(logic);
        PageRemovalTypeObject.UpdateFromStored(logic);
    }

    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        foreach(var item in base.GetChildComponents())
            yield return item;
        foreach (var item in PageRemovalTypeObject.GetChildComponents())
            yield return item;
    }
    public override bool HasComponentId(Guid id)
    {
        if (PageRemovalTypeObject.HasComponentId(id))
            return true;
        // Besides whatever the child reports, the blank-page cleanup settings id also counts as a
        // component of these settings.
        if (PageRemovalTypeObject is PageRemovalTypeBlankPage prtBlankPage)
            if (prtBlankPage.BlankPageRemoval.ImageCleanupAdvancedSettingsId == id)
                return true;

        return false;
    }
    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        PageRemovalTypeObject.ReplaceComponentId(oldId, newId);
        // The same extra id as in HasComponentId is swapped only when it equals oldId.
        if (PageRemovalTypeObject is PageRemovalTypeBlankPage prtBlankPage)
            if (prtBlankPage.BlankPageRemoval.ImageCleanupAdvancedSettingsId == oldId)
                prtBlankPage.BlankPageRemoval.ImageCleanupAdvancedSettingsId = newId;
    }
}
