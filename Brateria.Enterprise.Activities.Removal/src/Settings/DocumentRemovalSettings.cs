/*
 * Holds the settings for removing whole documents. It adds nothing to the base XML element or
 * loading, so it saves as an empty element named after its runtime class.
 */
using System.Xml;

namespace Brateria.Enterprise.Activities.Removal.Settings;

[Serializable]
public class DocumentRemovalSettings : ObjectRemovalSettings
{
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xeBase = base.SaveToXml(xml);

        return xeBase;
    }
    public override ObjectRemovalSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        return this;        
    }
}
