/*
 * Top-level removal profile that chooses between whole-document and page removal. Assigning
 * RemovalType swaps in a new default RemovalTypeObject of the matching class, which carries the
 * mode-specific options. The profile saves under its full class name with the base profile data,
 * the integer type and the child's element. Loading reverses this: it sets the type first, then
 * reads the child element found by its short class name. Validation and the copy-paste and
 * component-id calls are delegated to the child.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Removal.Settings;

[Serializable]
public class RemovalSettings : SettingsProfile
{
    public RemovalSettings()
    {
        RemovalType = RemovalTypes.RemoveDocument;
    }

    public string RemovalTypeString
    {
        get
        {
            return RemovalType.ToString();
        }
        set
        {
            RemovalType = (RemovalTypes)Enum.Parse(typeof(RemovalTypes), value);
        }
    }

    RemovalTypes _removalType;
    public RemovalTypes RemovalType 
    { 
        get
        {
            return _removalType;
        }
        set
        {
            _removalType = value;
            switch (_removalType)
            {
                case RemovalTypes.RemoveDocument:
                    RemovalTypeObject = new DocumentRemovalSettings();
                    break;
                case RemovalTypes.RemovePages:
                    RemovalTypeObject = new PageRemovalSettings();
                    break;
                default:
                    throw new Exception("Unknown removal type: " + _removalType.ToString());
            }
        }
    }
    public ObjectRemovalSettings RemovalTypeObject { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // The root uses the full type name, while the child element uses the short class name.
        XmlElement xeMain = xml.CreateElement(GetType().FullName);
        xeMain = SaveBaseToXml(xml, xeMain);

        XmlElement xeTemp = xml.CreateElement("RemovalType");
        xeTemp.InnerText = ((int)RemovalType).ToString();
        xeMain.AppendChild(xeTemp);

        xeMain.AppendChild(RemovalTypeObject.SaveToXml(xml));

        return xeMain;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        LoadBaseToXml(xnMain);

        // This recreates RemovalTypeObject, so values held before the load are lost even when the
        // child node is missing.
        RemovalType = (RemovalTypes)SettingsLoader.LoadInteger(xnMain, "RemovalType", optional);

        // The node is looked up by the new child's class name, matching what
        // ObjectRemovalSettings.SaveToXml writes, for example PageRemovalSettings.
        if(xnMain.SelectSingleNode(RemovalTypeObject.GetType().Name) != null)
            RemovalTypeObject.LoadFromXml(xnMain.SelectSingleNode(RemovalTypeObject.GetType().Name), optional);

        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var lsResult = new List<ValidateResult>();
        lsResult.AddRange(RemovalTypeObject.Validate());

        return lsResult;
    }

    public override void StoreItems()
    {
        // Unlike UnStoreItems and UpdateFromStored, this makes no base call.
        RemovalTypeObject.StoreItems();
    }
    public override void UnStoreItems()
    {
        base.UnStoreItems();
        RemovalTypeObject.UnStoreItems();

    }
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        base.UpdateFromStored(logic);
        RemovalTypeObject.UpdateFromStored(logic);
    }

    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        foreach (var item in base.GetChildComponents())
            yield return item;
        foreach(var item in RemovalTypeObject.GetChildComponents())
            yield return item;
    }

    public override bool HasComponentId(Guid id)
    {
        // Only the child is asked; ids belonging to the base profile are not checked here.
        return RemovalTypeObject.HasComponentId(id);
    }

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        RemovalTypeObject.ReplaceComponentId(oldId, newId);
    }
}
