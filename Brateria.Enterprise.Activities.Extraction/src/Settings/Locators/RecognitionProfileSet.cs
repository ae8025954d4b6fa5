/*
 * Ties a recognition type to a settings id and resolves the actual profile on demand through
 * static events, so a field stores only ids while profiles come from whichever handler is
 * subscribed. RecognitionSettings picks the OCR or ICR event by RecognitionType on every read.
 * SaveToXml and LoadFromXml round-trip the id and the type. The copy-paste members keep a resolved
 * profile between StoreItems and UnStoreItems, and match or rewrite ids by SettingsId alone.
 */
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// A layer of indirection to allow profile selection
/// </summary>
[Serializable]
public class RecognitionProfileSet : IItemsCopyPaste
{
    public static event Func<Guid, BaseRecognitionSettings> GetOcrZoneSettings;
    public static event Func<Guid, BaseRecognitionSettings> GetIcrSettings;
    
    public static event Action<SettingsProfile, bool> AddProfileGlobal;
    public static event Action<SettingsProfile> ReplaceProfileGlobal;
    public RecognitionTypes RecognitionType { get; set; }
    public string RecogProfileName => RecognitionSettings.Name;
    public Guid SettingsId { get; set; }
    /// <summary>
    /// Each read invokes the event afresh. With no handler subscribed the call throws
    /// NullReferenceException, and any RecognitionType other than OCR or ICR throws as well.
    /// </summary>
    public SettingsProfile RecognitionSettings
    {
        get
        {
            return RecognitionType switch
            {
                RecognitionTypes.OCR => GetOcrZoneSettings(SettingsId),
                RecognitionTypes.ICR => GetIcrSettings(SettingsId),
                _ => throw new Exception("Invalid recognition type: " + RecognitionType)
            };
        }
    }
    
    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        var node = xml.CreateElement("RecognitionProfileSet");
        var xmlNode = xml.CreateElement("SettingsId");
        xmlNode.InnerText = SettingsId.ToString();
        node.AppendChild(xmlNode);
        xmlNode = xml.CreateElement("RecognitionType");
        // The type is written as its integer value, matching the integer cast back in LoadFromXml.
        xmlNode.InnerText = ((int)RecognitionType).ToString();
        node.AppendChild(xmlNode);
        
        return node;
    }

    public virtual RecognitionProfileSet LoadFromXml(XmlNode xnMain, bool optional)
    {
        SettingsId = SettingsLoader.LoadGuid(xnMain, "SettingsId", optional);
        RecognitionType =
            (RecognitionTypes)SettingsLoader.LoadInteger(xnMain, "RecognitionType", optional);

        // Returns itself so a caller can create and load a set in one expression, as
        // ZoneLocatorTextField does.
        return this;
    }

    protected SettingsProfile StoredProfile { get; set; }
    public void StoreItems()
    {
        // StoredProfile stays set until UnStoreItems, and GetChildComponents yields it only in
        // that window.
        StoredProfile = RecognitionSettings;
        RecognitionSettings.StoreItems();
    }
    
    public void UnStoreItems()
    {
        StoredProfile?.UnStoreItems();
        StoredProfile = null;
    }
    
    public void UpdateFromStored(RulePasteLogic logic)
    {
    }

    public IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        if (StoredProfile != null) yield return StoredProfile;
    }

    public bool HasComponentId(Guid id) => SettingsId == id;

    public void ReplaceComponentId(Guid oldId, Guid newId)
    {
        if (SettingsId == oldId) SettingsId = newId;
    }
}
