/*
 * A registration locator field made of a regex pattern, a position and an OCR zone settings id
 * that is resolved through a static event. It adds these values to the base Field XML. Validation
 * requires a non-default OCR profile and a pattern the regex engine can parse. StoreItems keeps
 * the resolved profile so the base copy-paste members can expose and release it.
 */
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Text.RegularExpressions;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

[Serializable]
public class ZoneLocatorRegField : ZoneLocatorItem, IZoneLocatorRegField
{
    public static event Func<Guid, BaseRecognitionSettings> GetOcrZoneSettings;
    public static event Action<SettingsProfile, bool> AddProfileGlobal;
    public static event Action<SettingsProfile> ReplaceProfileGlobal;

    #region Constructor
        
    /// <summary>
    ///     Initializes a new instance of the <see cref="ZoneLocatorRegField" /> class.
    /// </summary>
    public ZoneLocatorRegField()
    {
        // ".*" matches any text, including the empty string.
        Pattern = ".*";
        Type = ZoneLocatorFieldTypes.Registration;
    }

    #endregion

    #region Properties

    public double PositionX { get; set; }
    public double PositionY { get; set; }

    public string Pattern { get; set; }

    private Guid _ocrZoneSettingsId;
    public Guid OcrZoneSettingsId
    {
        get {
            // Works like the lazy resolution in the OMR field. An empty id is replaced by the Id
            // of the profile the handler returns for Guid.Empty, and stays empty if none is
            // returned.
            if (_ocrZoneSettingsId == Guid.Empty)
            {
                _ocrZoneSettingsId = GetOcrZoneSettings?.Invoke(_ocrZoneSettingsId)?.Id ?? Guid.Empty;
            }
            return _ocrZoneSettingsId;
        }
        set => _ocrZoneSettingsId = value;
    }

    /// <summary>
    /// Uses the backing field directly and throws when no handler is subscribed.
    /// </summary>
    public SettingsProfile OcrZoneSettings => GetOcrZoneSettings(_ocrZoneSettingsId);

    #endregion

    #region Functions

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var guiNode = base.SaveToXml(xml);

        var xmlNode = xml.CreateElement("Pattern");
        xmlNode.InnerText = Pattern;
        guiNode.AppendChild(xmlNode);

        // Id is written again here, after the base class's own Id element, and LoadFromXml reads
        // Id again after the base load.
        xmlNode = xml.CreateElement("Id");
        xmlNode.InnerText = Id.ToString();
        guiNode.AppendChild(xmlNode);

        xmlNode = xml.CreateElement("OcrZoneSettingsId");
        xmlNode.InnerText = OcrZoneSettingsId.ToString();
        guiNode.AppendChild(xmlNode);

        xmlNode = xml.CreateElement("PositionX");
        xmlNode.InnerText = PositionX.ToString();
        guiNode.AppendChild(xmlNode);

        xmlNode = xml.CreateElement("PositionY");
        xmlNode.InnerText = PositionY.ToString();
        guiNode.AppendChild(xmlNode);

        return guiNode;
    }

    public override IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        Pattern = SettingsLoader.LoadString(xnMain, "Pattern", optional);
        OcrZoneSettingsId = SettingsLoader.LoadGuid(xnMain, "OcrZoneSettingsId", optional);
        Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
        PositionX = SettingsLoader.LoadDouble(xnMain, "PositionX", optional);
        PositionY = SettingsLoader.LoadDouble(xnMain, "PositionY", optional);

        return this;
    }

    public override List<ValidateResult> Validate(List<Guid> ParentIds)
    {
        var ret = new List<ValidateResult>();

        if (OcrZoneSettings == null || OcrZoneSettings.IsDefault)
        {
            ret.Add(new ValidateResult($"Locator registration field '{Name}' has no Zonal OCR profile set", ValidateResult.Weights.Error));
        }

        try
        {
            // Matching the empty string only forces the pattern to be parsed, and the result is
            // discarded. An unparseable pattern such as "[a-" throws ArgumentException. A null
            // pattern throws ArgumentNullException, which derives from it. Both become validation
            // results.
            var check = Regex.Match("", Pattern, RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
        }
        catch (ArgumentException ex)
        {
            ret.Add(new ValidateResult($"Locator registration field '{Name}': Invalid pattern: {ex.Message}"));
        }

        return ret;
    }

    public override void StoreItems()
    {
        StoredProfile = OcrZoneSettings;
        OcrZoneSettings?.StoreItems();
    }

    #endregion
}
