/*
 * A text locator field that keeps its recognition profiles as an ordered list of
 * RecognitionProfileSet entries, with position 0 meant for OCR and position 1 for ICR. The OCR and
 * ICR id and settings properties are views onto those two positions, so everything stays keyed by
 * index. SaveToXml writes each set under a RecognitionProfiles element. LoadFromXml merges the
 * sets it finds over the presets by position. Validation checks both positions, and every
 * copy-paste member delegates to the sets.
 */
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
///     OCR field
/// </summary>
[Serializable]
public class ZoneLocatorTextField : ZoneLocatorItem, IZoneLocatorTextField
{
    public ZoneLocatorTextField()
    {
        Type = ZoneLocatorFieldTypes.Text;
        Results = new List<List<IAlternative>>();
        OffsetsX = new List<int>();
        OffsetsY = new List<int>();
        // Preset profile ids that stay in use where LoadFromXml finds no set for their position.
        RecognitionProfiles =
        [
            new RecognitionProfileSet
            {
                RecognitionType = RecognitionTypes.OCR,
                SettingsId = Guid.Parse("B25B2770-5A14-492B-B0C4-92ACA84EC563")
            },
            new RecognitionProfileSet
            {
                RecognitionType = RecognitionTypes.ICR,
                SettingsId = Guid.Parse("FE2CC44D-5D29-4D7D-8939-45C0E4C73760")
            }
        ];
    }
    
    #region Properties
    public string DefaultValue { get; set; }
    
    public int CellCount { get; set; }
    

    /// <summary>
    ///     Gets or sets the recognition settings ID
    /// </summary>
    /// <value>
    ///     The id or name of the settings
    /// </value>
    public Guid OcrZoneSettingsId
    {
        // Index 0 is read regardless of its RecognitionType, so the list needs at least one entry.
        // After loading, the OCR set must still come first for this property to mean OCR.
        get => RecognitionProfiles[0].SettingsId;
        set => RecognitionProfiles[0].SettingsId = value;
    }

    /// <summary>
    /// Resolution goes through the set's own RecognitionType, so if loaded XML puts an ICR set at
    /// index 0, this returns an ICR profile.
    /// </summary>
    public SettingsProfile OcrZoneSettings => RecognitionProfiles[0].RecognitionSettings;
    
    public Guid IcrSettingsId
    {
        // Needs at least two entries. LoadFromXml keeps the preset at index 1 when the XML has
        // fewer sets.
        get => RecognitionProfiles[1].SettingsId;
        set => RecognitionProfiles[1].SettingsId = value;
    }

    public SettingsProfile IcrSettings => RecognitionProfiles[1].RecognitionSettings;
    
    public List<RecognitionProfileSet> RecognitionProfiles { get; set; }
    
    #endregion

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var guiNode = base.SaveToXml(xml);

        var xmlNode = xml.CreateElement("DefaultValue");
        xmlNode.InnerText = DefaultValue;
        guiNode.AppendChild(xmlNode);

        xmlNode = xml.CreateElement("CellCount");
        xmlNode.InnerText = CellCount.ToString();
        guiNode.AppendChild(xmlNode);
        
        var xmlProfilesNode = xml.CreateElement("RecognitionProfiles");
        guiNode.AppendChild(xmlProfilesNode);
        // Sets are written in list order, which is the order LoadFromXml uses to place them by
        // position.
        foreach (var node in RecognitionProfiles)
        {
            xmlProfilesNode.AppendChild(node.SaveToXml(xml));
        } 

        return guiNode;
    }

    public override IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);

        CellCount = SettingsLoader.LoadInteger(xnMain, "CellCount", optional);

        // The path is relative to xnMain and matches the RecognitionProfiles element that
        // SaveToXml appends.
        var recognitionSetNodes = xnMain.SelectNodes("RecognitionProfiles/RecognitionProfileSet");
        // Sets from the XML replace the current ones by position; positions the XML does not
        // cover keep their current sets, so the index-based properties stay usable.
        var loadedProfiles = new List<RecognitionProfileSet>();
        foreach (XmlNode node in recognitionSetNodes)
        {
            var recognitionSet = new RecognitionProfileSet();
            loadedProfiles.Add(recognitionSet.LoadFromXml(node, optional));
        }
        // With the two presets and one set in the XML, Skip(1) keeps the ICR preset at index 1.
        // With no sets, both presets stay. With three sets, Skip(3) adds nothing.
        loadedProfiles.AddRange(RecognitionProfiles.Skip(loadedProfiles.Count));
        RecognitionProfiles = loadedProfiles;

        return this;
    }

    public override List<ValidateResult> Validate(List<Guid> ParentIds)
    {
        var ret = new List<ValidateResult>();

        // Reports an error only when both positions lack a non-default profile; either one alone
        // is enough to pass.
        if (OcrZoneSettings == null || OcrZoneSettings.IsDefault)
        {
            if (IcrSettings == null || IcrSettings.IsDefault)
            {
                ret.Add(new ValidateResult($"Locator text field '{Name}' has no OCR or ICR profile set", ValidateResult.Weights.Error));
            }
        }

        return ret;
    }

    public override void StoreItems()
    {
        foreach (var profile in RecognitionProfiles)
        {
            profile.StoreItems();
        }
    }
    
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        foreach (var profile in RecognitionProfiles)
        {
            profile.UpdateFromStored(logic);
        }
    }

    public override void UnStoreItems()
    {
        foreach (var profile in RecognitionProfiles)
        {
            profile.UnStoreItems();
        }
    }

    /// <summary>
    /// Each set yields its profile only between StoreItems and UnStoreItems, so this sequence is
    /// empty outside that window.
    /// </summary>
    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        foreach (var recognitionProfileSet in RecognitionProfiles)
        {
            foreach (var itemsCopyPaste in recognitionProfileSet.GetChildComponents())
            {
                yield return itemsCopyPaste;
            }
        }
    }

    public override bool HasComponentId(Guid id)
    {
        return RecognitionProfiles.Any(r => r.HasComponentId(id));
    }

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        // Every set holding oldId is rewritten, not only the first one found.
        foreach (var recognitionProfileSet in RecognitionProfiles)
        {
            recognitionProfileSet.ReplaceComponentId(oldId, newId);
        }
    }
}
