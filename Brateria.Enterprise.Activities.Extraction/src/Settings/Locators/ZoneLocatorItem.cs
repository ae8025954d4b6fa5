/*
 * Base for zone locator fields: holds the identity, name, type and pixel region shared by every
 * field kind, and writes and reads them as a Field XML element. It also supplies no-op defaults
 * for validation and copy-paste handling. Derived fields call base.SaveToXml and base.LoadFromXml
 * first, then append or read their own elements. They override the copy-paste members when they
 * own settings profiles.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

[Serializable]
public abstract class ZoneLocatorItem : IZoneLocatorItem
{

    /// <summary>
    /// Defaults are a 10 by 10 region at (1, 1), empty result and offset lists, and a newly
    /// generated Id for each new item.
    /// </summary>
    public ZoneLocatorItem()
    {
        Region = new RegionF
        {
            Height = 10,
            Width = 10,
            LocX = 1,
            LocY = 1
        };
        Results = new List<List<IAlternative>>();
        OffsetsX = new List<int>();
        OffsetsY = new List<int>();
        Id = Guid.NewGuid();
    }

    

    #region Properties

    /// <summary>
    ///     Gets or sets the search type.
    /// </summary>
    /// <value>
    ///     The type of the search.
    /// </value>
    public ZoneLocatorFieldTypes Type { get; set; }

    public List<List<IAlternative>> Results { get; set; }

    public List<int> OffsetsX { get; set; }

    public List<int> OffsetsY { get; set; }

    /// <summary>
    ///     Gets or sets the id.
    /// </summary>
    /// <value>
    ///     The id.
    /// </value>
    public Guid Id { get; set; }

    /// <summary>
    ///     Gets or sets the name.
    /// </summary>
    /// <value>
    ///     The name.
    /// </value>
    public string Name { get; set; }

    /// <summary>
    ///     Gets or sets the region to looking at in pixels.
    /// </summary>
    /// <value>
    ///     The region.
    /// </value>
    public RegionF Region { get; set; }

    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        var guiNode = xml.CreateElement("Field");

        var xmlIdNode = xml.CreateElement("Id");
        xmlIdNode.InnerText = Id.ToString();
        guiNode.AppendChild(xmlIdNode);

        var xmlTypeNode = xml.CreateElement("Type");
        xmlTypeNode.InnerText = ((int)Type).ToString();
        guiNode.AppendChild(xmlTypeNode);

        var xmlNameNode = xml.CreateElement("Name");
        xmlNameNode.InnerText = Name;
        guiNode.AppendChild(xmlNameNode);

        // The region writes its own child element, which LoadFromXml reads back from the same
        // parent node.
        guiNode.AppendChild(Region.SaveToXml(xml));

        return guiNode;

    }

    public virtual IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
    {

        // Type is written by SaveToXml but not read back here; the derived constructors assign it
        // instead.
        Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);

        // Loads into the existing Region instance in place rather than replacing it.
        Region.LoadFromXml(xnMain, optional);

        return this;

    }

    public virtual List<ValidateResult> Validate(List<Guid> ParentIds)
    {
        return new List<ValidateResult>();
    }

    #endregion
    
    /// <summary>
    /// Only derived StoreItems overrides set this. The base StoreItems leaves it null, so
    /// GetChildComponents yields nothing for an item that does not override StoreItems.
    /// </summary>
    protected SettingsProfile StoredProfile { get; set; }
    public virtual void StoreItems() { }
    public virtual void UpdateFromStored(RulePasteLogic logic) { }

    public virtual void UnStoreItems()
    {
        StoredProfile?.UnStoreItems();
        StoredProfile = null;
    }

    public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        if (StoredProfile != null) yield return StoredProfile;
    }

    public virtual bool HasComponentId(Guid id) => false;
    public virtual void ReplaceComponentId(Guid oldId, Guid newId) { }
}
