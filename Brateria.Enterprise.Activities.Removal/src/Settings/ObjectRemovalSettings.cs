/*
 * Base class for the mode-specific settings held by RemovalSettings. Each virtual member is an
 * empty default: no XML content, no validation errors, no child components and no matching ids.
 * Subclasses override these defaults for persistence, validation and the IItemsCopyPaste hooks.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System.Xml;

namespace Brateria.Enterprise.Activities.Removal.Settings;

[Serializable]
public class ObjectRemovalSettings : IItemsCopyPaste
{
    public ObjectRemovalSettings()
    {
    }
    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        // The element is named after the runtime class, for example PageRemovalSettings, which is
        // the name RemovalSettings.LoadFromXml looks up to find this node again.
        XmlElement xeMain = xml.CreateElement(GetType().Name);

        return xeMain;
    }
    public virtual ObjectRemovalSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        return this;
    }

    public virtual List<ValidateResult> Validate()
    {
        List<ValidateResult> lsResult = [];
        return lsResult;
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
        return [];
    }
    public virtual bool HasComponentId(Guid id)
    {
        return false;
    }
    public virtual void ReplaceComponentId(Guid oldId, Guid newId)
    {
    }
}
