/*
 * A checkbox locator field that resolves its OMR settings profile through a static event. It also
 * holds the strings for a ticked and an unticked box and a fill threshold. It adds the profile id,
 * both strings and the threshold to the base Field XML. Validation fails when no non-default
 * profile is found. StoreItems keeps the resolved profile so the base copy-paste members can
 * expose and release it.
 */
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
///     OMR field
/// </summary>
[Serializable]
public class ZoneLocatorOmrField : ZoneLocatorItem, IZoneLocatorOmrField
{

    public static event Func<Guid, BaseRecognitionSettings> GetOmrSettings;
    public static event Action<SettingsProfile, bool> AddProfileGlobal;
    public static event Action<SettingsProfile> ReplaceProfileGlobal;

    /// <summary>
    /// A smaller default region, 1.6 wide by 1.4 high, replaces the base 10 by 10 one, and the
    /// return values default to "0" and "1".
    /// </summary>
    public ZoneLocatorOmrField()
    {
        Region = new()
        {
            Height = 1.4,
            Width = 1.6,
            LocX = 1,
            LocY = 1
        };
        ReturnValueFalse = "0";
        ReturnValueTrue = "1";
        Type = ZoneLocatorFieldTypes.Omr;
    }
    
    /// <summary>
    ///     Percent treshold that defines if the checkbox is "ticked" or not in percent
    /// </summary>
    /// <value>
    ///     The fill treshold.
    /// </value>
    public int FillTreshold { get; set; }

    private Guid _omrSettingsId;
    public Guid OmrSettingsId
    {
        get {
            // An empty id is resolved by asking the handler for Guid.Empty and caching the Id of
            // the profile it returns. With no handler or a null profile the field stays empty, and
            // the lookup repeats on the next read.
            if (_omrSettingsId == Guid.Empty)
            {
                _omrSettingsId = GetOmrSettings?.Invoke(_omrSettingsId)?.Id ?? Guid.Empty;
            }
            return _omrSettingsId;
        }
        set => _omrSettingsId = value;
    }

    /// <summary>
    /// Reads the backing field, so it does not trigger the resolution in OmrSettingsId, and it
    /// throws when no handler is subscribed.
    /// </summary>
    public SettingsProfile OmrSettings => GetOmrSettings(_omrSettingsId);

    /// <summary>
    ///     The value that will be returned when the box is ticked
    /// </summary>
    public string ReturnValueTrue { get; set; }

    /// <summary>
    ///     The value that will be returned when the box is not ticked
    /// </summary>
    public string ReturnValueFalse { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var guiNode = base.SaveToXml(xml);
        
        var xmlNode = xml.CreateElement("OmrSettingsId");
        // Goes through the property getter, so an unset id is saved as the resolved one.
        xmlNode.InnerText = OmrSettingsId.ToString();
        guiNode.AppendChild(xmlNode);
        
        xmlNode = xml.CreateElement("ReturnValueTrue");
        xmlNode.InnerText = ReturnValueTrue;
        guiNode.AppendChild(xmlNode);
        
        xmlNode = xml.CreateElement("ReturnValueFalse");
        xmlNode.InnerText = ReturnValueFalse;
        guiNode.AppendChild(xmlNode);

        xmlNode = xml.CreateElement("FillTreshold");
        xmlNode.InnerText = FillTreshold.ToString();
        guiNode.AppendChild(xmlNode);

        return guiNode;
    }

    public override IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        OmrSettingsId = SettingsLoader.LoadGuid(xnMain, "OmrSettingsId", optional);
        ReturnValueTrue = SettingsLoader.LoadString(xnMain, "ReturnValueTrue", optional);
        ReturnValueFalse = SettingsLoader.LoadString(xnMain, "ReturnValueFalse", optional);
        // Always optional, so fields saved without it still load.
        FillTreshold = SettingsLoader.LoadInteger(xnMain, "FillTreshold", true);

        return this;
    }

    public override List<ValidateResult> Validate(List<Guid> ParentIds)
    {
        var ret = new List<ValidateResult>();

        if (OmrSettings == null || OmrSettings.IsDefault)
        {
            ret.Add(new ValidateResult($"Locator field '{Name}' has no OMR profile set", ValidateResult.Weights.Error));
        }
        
        return ret;
    }

    public override void StoreItems()
    {
        StoredProfile = OmrSettings;
        // The null-conditional call means a field with no resolvable profile stores nothing, and
        // StoredProfile then stays null.
        OmrSettings?.StoreItems();
    }
}
