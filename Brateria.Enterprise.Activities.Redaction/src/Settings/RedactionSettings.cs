/*
 * Holds the redaction settings profile: the output, compression, throttling and zone-colour
 * options, plus an optional link to a separate OCR settings profile. The public enum-typed options
 * are turned into FREngine enum values by internal mapping properties; an unhandled value throws
 * there rather than at load time. SaveToXml writes one child element per option, and LoadFromXml
 * reads the same names back, keeping the current value for any element that is absent. The linked
 * OCR profile is found through the static GetOcrSettingsProfile event when a handler is attached,
 * and otherwise by searching StoredComponents. The OCR profile's members are read by reflection,
 * matched on its type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Redaction.Settings
{
    /// <summary>
    /// A SettingsProfile subclass whose options are set to defaults by the constructor and then
    /// overlaid by LoadFromXml, so an XML element that is missing leaves the constructor value in
    /// place.
    /// </summary>
    [Serializable]
    public class RedactionSettings : SettingsProfile
    {
        /// <summary>
        /// Compared ordinally against the runtime type's full name, so only a profile of exactly
        /// this type is treated as an OCR settings profile.
        /// </summary>
        private const string OcrSettingsTypeName = "Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings";

        /// <summary>
        /// Backing field for OcrSettingsProfileId; LinkStoredProfiles, ReplaceComponentId and the
        /// load fallback read or write it directly.
        /// </summary>
        private Guid _ocrSettingsProfileId;

        /// <summary>
        /// Static, so one resolver is shared by every instance; it maps an OCR profile id to a
        /// profile. If several handlers are attached, C# returns the result of the last one
        /// invoked.
        /// </summary>
        public static event Func<Guid, SettingsProfile> GetOcrSettingsProfile;

        /// <summary>
        /// Defaults applied before any load: automatic thread count, both fallback triggers off,
        /// one OCR language, 200 DPI, JPEG quality 45, grey fill and border with black text, and
        /// empty strings for the two text options.
        /// </summary>
        public RedactionSettings()
        {
            ThreadCount = 0;
            ApplyPdfUaTagging = true;
            AllowSplitMergeFallback = true;
            FallbackTriggerPageLimit = 0;
            FallBackTriggerFileSize = 0;
            AbbyyProfile = RedactionAbbyyProfile.Default;
            Languages = new List<RedactionOcrLanguage> { RedactionOcrLanguage.nld };
            ColorMode = RedactionImageColorMode.Color;
            MrcMode = RedactionMrcMode.Auto;
            Scenario = RedactionExportScenario.Balanced;
            ScenarioLargeImage = RedactionExportScenario.Balanced;
            ColorPictureFormat = RedactionColorPictureFormat.Auto;
            ColorPictureFormatLargeImage = RedactionColorPictureFormat.Auto;
            BwPictureFormat = RedactionBwPictureFormat.Auto;
            BwPictureFormatLargeImage = RedactionBwPictureFormat.Auto;
            Resolution = 200;
            ResolutionLargeImage = 200;
            JpegQuality = 45;
            JpegQualityLargeImage = 45;
            FillColor = RedactionZoneColor.Grey;
            BorderColor = RedactionZoneColor.Grey;
            TextColor = RedactionZoneColor.Black;
            RefusalGroundPrefix = string.Empty;
            ProducerAlt = string.Empty;
        }

        /// <summary>
        /// LoadFromXml clamps negative stored values to 0.
        /// </summary>
        [ConfigurationHelp("Number of ABBYY recognition processes used for redaction. Use 0 for automatic selection.", ValidationHint = "Allowed designer range: 0 through 99.")]
        public int ThreadCount { get; set; }

        ///<summary>Pauses redaction while total CPU use exceeds this percentage. Use 0 to disable CPU throttling.</summary>
        [ConfigurationHelp("Pauses redaction while total CPU use exceeds this percentage. Use 0 to disable CPU throttling.", ValidationHint = "Use a value from 0 through 100.", Unit = "%")]
        public int MaxCpuUsage { get; set; }

        ///<summary>Pauses redaction while total memory use exceeds this percentage. Use 0 to disable memory throttling.</summary>
        [ConfigurationHelp("Pauses redaction while total memory use exceeds this percentage. Use 0 to disable memory throttling.", ValidationHint = "Use a value from 0 through 100.", Unit = "%")]
        public int MaxMemUsage { get; set; }

        ///<summary>Legacy compatibility property. Enhanced compression is currently forced off when the profile is loaded.</summary>
        [ConfigurationHelp("Legacy compatibility property. Enhanced compression is currently forced off when the profile is loaded.")]
        public bool EnhancedCompression { get; set; }

        ///<summary>Legacy compatibility property. PDF/UA tagging is currently enabled when the profile is saved and loaded.</summary>
        [ConfigurationHelp("Legacy compatibility property. PDF/UA tagging is currently enabled when the profile is saved and loaded.")]
        public bool ApplyPdfUaTagging { get; set; }

        ///<summary>Legacy compatibility property. Split/merge fallback is currently enabled; the two trigger thresholds determine when it runs.</summary>
        [ConfigurationHelp("Legacy compatibility property. Split/merge fallback is currently enabled; the two trigger thresholds determine when it runs.")]
        public bool AllowSplitMergeFallback { get; set; }

        /// <summary>
        /// LoadFromXml clamps this to at least 0. It is set to 1, together with the file-size
        /// trigger, when only the legacy ForceSplitMergeFallback flag is present.
        /// </summary>
        [ConfigurationHelp("Runs the split/merge fallback when the document has at least this many pages. Use 0 to disable this trigger.", Unit = "pages")]
        public int FallbackTriggerPageLimit { get; set; }

        /// <summary>
        /// File-size threshold (inclusive, kilobytes) that triggers the split-and-merge fallback
        /// when the source PDF is at least this size in KB. Any value &lt; 1 disables this trigger.
        /// </summary>
        [ConfigurationHelp("Runs the split/merge fallback when the source PDF is at least this size. Use 0 to disable this trigger.", Unit = "KB")]
        public int FallBackTriggerFileSize { get; set; }

        /// <summary>
        /// The Default value is resolved to TextExtraction_Accuracy by AbbyyProfileName before it
        /// reaches the engine.
        /// </summary>
        [ConfigurationHelp("ABBYY processing profile used when no linked OCR profile overrides the OCR configuration.")]
        public RedactionAbbyyProfile AbbyyProfile { get; set; }

        ///<summary>What languages are currently used.</summary>
        [ConfigurationHelp("OCR languages used to recognise content for redaction. Validation requires at least one language.", Example = "[\"nld\",\"eng\"]")]
        public List<RedactionOcrLanguage> Languages { get; set; }

        ///<summary>What color mode the newly created pdf is.</summary>
        [ConfigurationHelp("Colour mode of the redacted PDF output.")]
        public RedactionImageColorMode ColorMode { get; set; }

        /// <summary>
        /// Translated to the engine enum by AbbyyMrcMode; a value outside Always, Auto and Disabled
        /// throws there.
        /// </summary>
        [ConfigurationHelp("Controls ABBYY mixed-raster-content compression for the PDF output.")]
        public RedactionMrcMode MrcMode { get; set; }

        ///<summary>PDF compression Scenario.</summary>
        [ConfigurationHelp("PDF export optimisation scenario for normal pages.")]
        public RedactionExportScenario Scenario { get; set; }

        ///<summary>PDF compression Scenario for large image. Normally Balanced.</summary>
        [ConfigurationHelp("PDF export optimisation scenario for detected large-format pages.")]
        public RedactionExportScenario ScenarioLargeImage { get; set; }

        ///<summary>Color pictures format</summary>
        [ConfigurationHelp("Compression format for colour pictures on normal pages.")]
        public RedactionColorPictureFormat ColorPictureFormat { get; set; }

        ///<summary>Color pictures format for large image. Normally Auto.</summary>
        [ConfigurationHelp("Compression format for colour pictures on detected large-format pages.")]
        public RedactionColorPictureFormat ColorPictureFormatLargeImage { get; set; }

        ///<summary>Black and white pictures format.</summary>
        [ConfigurationHelp("Compression format for black-and-white pictures on normal pages.")]
        public RedactionBwPictureFormat BwPictureFormat { get; set; }

        ///<summary>Black and white pictures format for large image. Normally Auto.</summary>
        [ConfigurationHelp("Compression format for black-and-white pictures on detected large-format pages.")]
        public RedactionBwPictureFormat BwPictureFormatLargeImage { get; set; }

        ///<summary>Output Pdf resolution</summary>
        [ConfigurationHelp("Output resolution for normal pages. Validation requires a value greater than zero.", Example = "200", Unit = "DPI")]
        public int Resolution { get; set; }

        ///<summary>Output Pdf resolution for large image</summary>
        [ConfigurationHelp("Output resolution for detected large-format pages.", Example = "200", Unit = "DPI")]
        public int ResolutionLargeImage { get; set; }

        ///<summary>JPEG compression quality</summary>
        [ConfigurationHelp("JPEG compression quality for normal pages.", ValidationHint = "Use a value from 1 through 100.", Unit = "%")]
        public int JpegQuality { get; set; }

        ///<summary>JPEG compression quality for large image</summary>
        [ConfigurationHelp("JPEG compression quality for detected large-format pages.", ValidationHint = "Use a value from 1 through 100.", Unit = "%")]
        public int JpegQualityLargeImage { get; set; }

        /// <summary>
        /// Validate reports an error when this is None.
        /// </summary>
        [ConfigurationHelp("Colour used to fill redacted zones. Validation does not allow None because redacted content must be obscured.")]
        public RedactionZoneColor FillColor { get; set; }

        ///<summary>Color used to draw boundary</summary>
        [ConfigurationHelp("Colour used for the border of redacted zones. Use None for no visible border.")]
        public RedactionZoneColor BorderColor { get; set; }

        ///<summary>Color used to draw text</summary>
        [ConfigurationHelp("Colour used for refusal-ground text rendered in a redacted zone.")]
        public RedactionZoneColor TextColor { get; set; }

        ///<summary>Text prepended to refusal ground</summary>
        [ConfigurationHelp("Optional prefix placed in PDF-tag alternate text before the refusal ground, followed by a space.")]
        public string RefusalGroundPrefix { get; set; }

        ///<summary>Alternative value for pdf Producer metadata field</summary>
        [ConfigurationHelp("Optional alternative value written to the PDF producer and creator metadata fields.")]
        public string ProducerAlt { get; set; }

        /// <summary>
        /// Guid.Empty means no OCR profile is linked. The value is saved and loaded as a Guid
        /// element and is counted by HasComponentId.
        /// </summary>
        [ConfigurationHelp("Identifier of an optional OCR settings profile used by redaction. It must be Disabled or use the ABBYY engine.")]
        public Guid OcrSettingsProfileId
        {
            get => _ocrSettingsProfileId;
            set => _ocrSettingsProfileId = value;
        }

        /// <summary>
        /// Has no setter; the profile is always resolved on demand, so each read may go through the
        /// event or a StoredComponents scan.
        /// </summary>
        [ConfigurationHelp("Resolved redaction OCR profile. Set OcrSettingsProfileId when editing through the CLI.")]
        public SettingsProfile OcrSettingsProfile
        {
            get
            {
                // Copying the delegate to a local means a handler removed between the null check
                // and the call cannot cause a null invocation.
                var getOcrSettingsProfile = GetOcrSettingsProfile;
                if (getOcrSettingsProfile != null)
                    return getOcrSettingsProfile(_ocrSettingsProfileId);
                // Without a resolver the id is not used: the first stored component whose type
                // matches OcrSettingsTypeName is returned, or null if none matches.
                return StoredComponents.OfType<SettingsProfile>().FirstOrDefault(IsOcrSettingsProfile);
            }
        }

        /// <summary>
        /// Gives the engine profile name as text; Default becomes the name TextExtraction_Accuracy,
        /// and any other value becomes its own enum name.
        /// </summary>
        internal string AbbyyProfileName => AbbyyProfile == RedactionAbbyyProfile.Default
            ? RedactionAbbyyProfile.TextExtraction_Accuracy.ToString()
            : AbbyyProfile.ToString();

        /// <summary>
        /// Maps the colour mode to the engine's colority mode (Color, Grayscale, BlackWhite). A
        /// loaded integer with no matching member throws here on first use.
        /// </summary>
        internal FREngine.PictureColorityModeEnum AbbyyColorMode => ColorMode switch
        {
            RedactionImageColorMode.Color => FREngine.PictureColorityModeEnum.PCM_Color,
            RedactionImageColorMode.GrayScale => FREngine.PictureColorityModeEnum.PCM_Grayscale,
            RedactionImageColorMode.Mono => FREngine.PictureColorityModeEnum.PCM_BlackWhite,
            _ => throw new Exception("Unhandled redaction color mode: " + ColorMode)
        };

        /// <summary>
        /// Maps the MRC mode to the engine enum, one to one for Always, Auto and Disabled.
        /// </summary>
        internal FREngine.PDFMRCModeEnum AbbyyMrcMode => MrcMode switch
        {
            RedactionMrcMode.Always => FREngine.PDFMRCModeEnum.MRCM_MrcAlways,
            RedactionMrcMode.Auto => FREngine.PDFMRCModeEnum.MRCM_MrcAuto,
            RedactionMrcMode.Disabled => FREngine.PDFMRCModeEnum.MRCM_MrcDisabled,
            _ => throw new Exception("Unhandled redaction MRC mode: " + MrcMode)
        };

        /// <summary>
        /// The normal-page and large-image variants share the same converters, so a change to a
        /// mapping applies to both page kinds.
        /// </summary>
        internal FREngine.PDFExportScenarioEnum AbbyyScenario => ToAbbyyScenario(Scenario);

        internal FREngine.PDFExportScenarioEnum AbbyyScenarioLargeImage => ToAbbyyScenario(ScenarioLargeImage);

        internal FREngine.ColorPictureFormatsEnum AbbyyColorPictureFormat => ToAbbyyColorPictureFormat(ColorPictureFormat);

        internal FREngine.ColorPictureFormatsEnum AbbyyColorPictureFormatLargeImage => ToAbbyyColorPictureFormat(ColorPictureFormatLargeImage);

        internal FREngine.BwPictureFormatsEnum AbbyyBwPictureFormat => ToAbbyyBwPictureFormat(BwPictureFormat);

        internal FREngine.BwPictureFormatsEnum AbbyyBwPictureFormatLargeImage => ToAbbyyBwPictureFormat(BwPictureFormatLargeImage);

        /// <summary>
        /// Writes every option as a child element named after its property, under an element named
        /// after the runtime type's full name. Enums are written as their integer values, and the
        /// base fields come first.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xmlElement = xml.CreateElement(GetType().FullName);
            // SaveBaseToXml returns the element to extend, so the result is reassigned before the
            // child elements are added.
            xmlElement = SaveBaseToXml(xml, xmlElement);
            Append(xml, xmlElement, nameof(ThreadCount), ThreadCount);
            Append(xml, xmlElement, nameof(MaxCpuUsage), MaxCpuUsage);
            Append(xml, xmlElement, nameof(MaxMemUsage), MaxMemUsage);
            // Both legacy flags are written as a literal true, whatever the property values are;
            // EnhancedCompression is not written at all.
            Append(xml, xmlElement, nameof(ApplyPdfUaTagging), true);
            Append(xml, xmlElement, nameof(AllowSplitMergeFallback), true);
            Append(xml, xmlElement, nameof(FallbackTriggerPageLimit), FallbackTriggerPageLimit);
            Append(xml, xmlElement, nameof(FallBackTriggerFileSize), FallBackTriggerFileSize);
            Append(xml, xmlElement, nameof(AbbyyProfile), (int)AbbyyProfile);
            // Languages become a semicolon-separated list of enum integers; for example, two
            // languages with values 3 and 7 are saved as "3;7".
            Append(xml, xmlElement, nameof(Languages), string.Join(";", Languages.Select(p => (int)p)));
            Append(xml, xmlElement, nameof(ColorMode), (int)ColorMode);
            Append(xml, xmlElement, nameof(MrcMode), (int)MrcMode);
            Append(xml, xmlElement, nameof(Scenario), (int)Scenario);
            Append(xml, xmlElement, nameof(ScenarioLargeImage), (int)ScenarioLargeImage);
            Append(xml, xmlElement, nameof(ColorPictureFormat), (int)ColorPictureFormat);
            Append(xml, xmlElement, nameof(ColorPictureFormatLargeImage), (int)ColorPictureFormatLargeImage);
            Append(xml, xmlElement, nameof(BwPictureFormat), (int)BwPictureFormat);
            Append(xml, xmlElement, nameof(BwPictureFormatLargeImage), (int)BwPictureFormatLargeImage);
            Append(xml, xmlElement, nameof(Resolution), Resolution);
            Append(xml, xmlElement, nameof(ResolutionLargeImage), ResolutionLargeImage);
            Append(xml, xmlElement, nameof(JpegQuality), JpegQuality);
            Append(xml, xmlElement, nameof(JpegQualityLargeImage), JpegQualityLargeImage);
            Append(xml, xmlElement, nameof(FillColor), (int)FillColor);
            Append(xml, xmlElement, nameof(BorderColor), (int)BorderColor);
            Append(xml, xmlElement, nameof(TextColor), (int)TextColor);
            Append(xml, xmlElement, nameof(RefusalGroundPrefix), RefusalGroundPrefix);
            Append(xml, xmlElement, nameof(ProducerAlt), ProducerAlt);
            Append(xml, xmlElement, nameof(OcrSettingsProfileId), OcrSettingsProfileId);
            return xmlElement;
        }

        /// <summary>
        /// Reads each option back by element name. An absent element keeps the current value, so
        /// loading a partial document over a new instance keeps the constructor defaults. Some
        /// numeric options are clamped to a valid range, the legacy flags are forced, and the
        /// method returns this instance.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Loads the base profile fields before the redaction-specific ones.
            LoadBaseToXml(xnMain);
            ThreadCount = Math.Max(0, LoadInt(xnMain, nameof(ThreadCount), ThreadCount, optional));
            MaxCpuUsage = LoadInt(xnMain, nameof(MaxCpuUsage), MaxCpuUsage, optional);
            MaxMemUsage = LoadInt(xnMain, nameof(MaxMemUsage), MaxMemUsage, optional);
            // These three are fixed on every load, whatever the XML contains, matching the literal
            // values written by SaveToXml.
            EnhancedCompression = false;
            ApplyPdfUaTagging = true;
            AllowSplitMergeFallback = true;
            // Presence is checked separately, because LoadInt returns the current value for an
            // absent element and that cannot be told apart from a stored value.
            var hasPageLimitProperty = xnMain.SelectSingleNode(nameof(FallbackTriggerPageLimit)) != null;
            var hasFileSizeProperty = xnMain.SelectSingleNode(nameof(FallBackTriggerFileSize)) != null;
            FallbackTriggerPageLimit = Math.Max(0, LoadInt(xnMain, nameof(FallbackTriggerPageLimit), FallbackTriggerPageLimit, optional));
            FallBackTriggerFileSize = Math.Max(0, LoadInt(xnMain, nameof(FallBackTriggerFileSize), FallBackTriggerFileSize, optional));
            // The legacy ForceSplitMergeFallback flag counts only when neither threshold element
            // exists. Setting both thresholds to 1 means any document of at least one page or at
            // least 1 KB triggers the fallback.
            if (!hasPageLimitProperty && !hasFileSizeProperty &&
                LoadBool(xnMain, "ForceSplitMergeFallback", false, optional))
            {
                FallbackTriggerPageLimit = 1;
                FallBackTriggerFileSize = 1;
            }
            // The enum casts are unchecked: an integer with no matching member is stored as-is,
            // and the Abbyy mapping properties throw when they read it.
            AbbyyProfile = (RedactionAbbyyProfile)LoadInt(xnMain, nameof(AbbyyProfile), (int)AbbyyProfile, optional);
            Languages = LoadLanguages(xnMain, optional);
            ColorMode = (RedactionImageColorMode)LoadInt(xnMain, nameof(ColorMode), (int)ColorMode, optional);
            MrcMode = (RedactionMrcMode)LoadInt(xnMain, nameof(MrcMode), (int)MrcMode, optional);
            Scenario = (RedactionExportScenario)LoadInt(xnMain, nameof(Scenario), (int)Scenario, optional);
            ScenarioLargeImage = (RedactionExportScenario)LoadInt(xnMain, nameof(ScenarioLargeImage), (int)ScenarioLargeImage, optional);
            ColorPictureFormat = (RedactionColorPictureFormat)LoadInt(xnMain, nameof(ColorPictureFormat), (int)ColorPictureFormat, optional);
            ColorPictureFormatLargeImage = (RedactionColorPictureFormat)LoadInt(xnMain, nameof(ColorPictureFormatLargeImage), (int)ColorPictureFormatLargeImage, optional);
            BwPictureFormat = (RedactionBwPictureFormat)LoadInt(xnMain, nameof(BwPictureFormat), (int)BwPictureFormat, optional);
            BwPictureFormatLargeImage = (RedactionBwPictureFormat)LoadInt(xnMain, nameof(BwPictureFormatLargeImage), (int)BwPictureFormatLargeImage, optional);
            // Resolution is raised to at least 10, so a stored 0 loads as 10 and passes the
            // greater-than-zero check in Validate.
            Resolution = Math.Max(10, LoadInt(xnMain, nameof(Resolution), Resolution, optional));
            ResolutionLargeImage = Math.Max(10, LoadInt(xnMain, nameof(ResolutionLargeImage), ResolutionLargeImage, optional));
            // JPEG quality is clamped to 1 through 100; for example, 0 loads as 1 and 150 loads as
            // 100.
            JpegQuality = Math.Clamp(LoadInt(xnMain, nameof(JpegQuality), JpegQuality, optional), 1, 100);
            JpegQualityLargeImage = Math.Clamp(LoadInt(xnMain, nameof(JpegQualityLargeImage), JpegQualityLargeImage, optional), 1, 100);
            FillColor = (RedactionZoneColor)LoadInt(xnMain, nameof(FillColor), (int)FillColor, optional);
            BorderColor = (RedactionZoneColor)LoadInt(xnMain, nameof(BorderColor), (int)BorderColor, optional);
            TextColor = (RedactionZoneColor)LoadInt(xnMain, nameof(TextColor), (int)TextColor, optional);
            RefusalGroundPrefix = LoadString(xnMain, nameof(RefusalGroundPrefix), RefusalGroundPrefix, optional);
            ProducerAlt = LoadString(xnMain, nameof(ProducerAlt), ProducerAlt, optional);
            // The current backing-field value is the fallback, so an existing link survives
            // loading a document that has no OcrSettingsProfileId element.
            OcrSettingsProfileId = LoadGuid(xnMain, nameof(OcrSettingsProfileId), _ocrSettingsProfileId, optional);
            return this;
        }

        /// <summary>
        /// Returns one ValidateResult per problem found, and an empty list for a default profile or
        /// a profile with no problems.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var r = new List<ValidateResult>();
            if (IsDefault) return r;
            if (Resolution <= 0) r.Add(new(message: "Redaction resolution must be greater than zero."));
            if (Languages is null || Languages.Count == 0) r.Add(new(message: "Redaction requires at least one OCR language."));
            if (FillColor == RedactionZoneColor.None) r.Add(new(message: "Redaction fill color cannot be transparent."));
            // Resolved once, so the existence check and the engine check see the same profile.
            var ocrSettingsProfile = OcrSettingsProfile;
            // Reports a dangling link when an id is set but nothing resolves. Without a resolver,
            // the lookup ignores the id, so this depends on what StoredComponents holds.
            if (OcrSettingsProfileId != Guid.Empty && ocrSettingsProfile is null)
                r.Add(new(message: "A redaction OCR settings profile was set, but does not exist."));

            // A default OCR profile is accepted as it is; any other profile must be of the OCR
            // settings type with an OcrEngineType of Abbyy.
            if (ocrSettingsProfile is not null && !ocrSettingsProfile.IsDefault && !IsAbbyyOcrSettingsProfile(ocrSettingsProfile))
                r.Add(new(message: "The redaction OCR settings profile must be Disabled or have enginetype ABBYY."));
            return r;
        }

        /// <summary>
        /// Adds the resolved non-default OCR profile to StoredComponents unless it is already
        /// there, so the profile travels with this one; StoreItems does the same after the base
        /// storage step.
        /// </summary>
        public void LoadProfilesToObject()
        {
            var ocrSettingsProfile = OcrSettingsProfile;
            if (ocrSettingsProfile is not null && !ocrSettingsProfile.IsDefault &&
                !StoredComponents.Contains(ocrSettingsProfile))
                StoredComponents.Add(ocrSettingsProfile);
        }

        /// <summary>
        /// After the base class links stored profiles, the id is taken from the first stored
        /// OCR-type profile. If there is none, the link is cleared to Guid.Empty.
        /// </summary>
        public override void LinkStoredProfiles(List<IItemsCopyPaste> storedProfiles)
        {
            base.LinkStoredProfiles(storedProfiles);
            _ocrSettingsProfileId = StoredComponents.OfType<SettingsProfile>()
                .FirstOrDefault(IsOcrSettingsProfile)?.Id ?? Guid.Empty;
        }

        public override void StoreItems()
        {
            // The base step runs first, then the OCR profile is added, so the base step cannot
            // undo the addition.
            base.StoreItems();
            var ocrSettingsProfile = OcrSettingsProfile;
            if (ocrSettingsProfile is not null && !ocrSettingsProfile.IsDefault &&
                !StoredComponents.Contains(ocrSettingsProfile))
                StoredComponents.Add(ocrSettingsProfile);
        }

        /// <summary>
        /// Counts the OCR profile link as a component reference alongside whatever the base class
        /// tracks.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            return base.HasComponentId(id) || OcrSettingsProfileId == id;
        }

        /// <summary>
        /// Remaps the OCR link when its id is the one being replaced; other ids leave it unchanged.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
            if (OcrSettingsProfileId == oldId)
                _ocrSettingsProfileId = newId;
        }

        /// <summary>
        /// A default profile counts as ABBYY. Any other profile must be of the OCR settings type,
        /// and its OcrEngineType property, read by reflection, must render as "Abbyy" in any case.
        /// A null profile, a missing property or a null value gives false.
        /// </summary>
        internal static bool IsAbbyyOcrSettingsProfile(SettingsProfile profile)
        {
            if (profile?.IsDefault == true) return true;
            if (!IsOcrSettingsProfile(profile)) return false;

            var engineType = profile.GetType().GetProperty("OcrEngineType")?.GetValue(profile)?.ToString();
            return string.Equals(engineType, "Abbyy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when the profile is not ABBYY-compatible or has no readable AbbyyProfile.
        /// The name "Default" in any case becomes TextExtraction_Accuracy, the same rule
        /// AbbyyProfileName applies to this profile's own setting.
        /// </summary>
        internal static string GetOcrSettingsAbbyyProfileName(SettingsProfile profile)
        {
            var recogEngineSettings = GetOcrEngineSettings(profile);
            var profileName = recogEngineSettings?.GetType().GetProperty("AbbyyProfile")?.GetValue(recogEngineSettings)?.ToString();
            return string.Equals(profileName, "Default", StringComparison.OrdinalIgnoreCase)
                ? RedactionAbbyyProfile.TextExtraction_Accuracy.ToString()
                : profileName;
        }

        /// <summary>
        /// Reads the Languages collection from the engine settings by reflection and returns each
        /// member's string form, skipping null or blank entries. Any failed lookup gives an empty
        /// list rather than null.
        /// </summary>
        internal static List<string> GetOcrSettingsLanguageCodes(SettingsProfile profile)
        {
            var recogEngineSettings = GetOcrEngineSettings(profile);
            var languages = recogEngineSettings?.GetType().GetProperty("Languages")?.GetValue(recogEngineSettings) as System.Collections.IEnumerable;
            if (languages is null) return new List<string>();

            return languages.Cast<object>()
                .Select(p => p?.ToString())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();
        }

        private static bool IsOcrSettingsProfile(SettingsProfile profile)
        {
            return string.Equals(profile?.GetType().FullName, OcrSettingsTypeName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the RecogEngineSettings object only for ABBYY-compatible profiles, so both
        /// reflective readers above return empty results for other engines.
        /// </summary>
        private static object GetOcrEngineSettings(SettingsProfile profile)
        {
            if (!IsAbbyyOcrSettingsProfile(profile)) return null;

            return profile.GetType().GetProperty("RecogEngineSettings")?.GetValue(profile);
        }

        /// <summary>
        /// An absent Languages element keeps the current list. Otherwise entries are split on ';',
        /// those that do not parse as integers are dropped, and the rest are cast to the enum. For
        /// example, "3;x;;7" gives values 3 and 7, while "x" gives the single-language default.
        /// </summary>
        private List<RedactionOcrLanguage> LoadLanguages(XmlNode xnMain, bool optional)
        {
            if (xnMain.SelectSingleNode(nameof(Languages)) is null) return Languages;

            var value = SettingsLoader.LoadString(xnMain, nameof(Languages), optional);
            var langs = value.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => int.TryParse(p, out var i) ? (RedactionOcrLanguage?)i : null)
                .Where(p => p is not null)
                .Select(p => p!.Value)
                .ToList();
            // Falls back to RedactionOcrLanguage.nld when nothing parsed, so a loaded profile
            // never has an empty language list.
            return langs.Count > 0 ? langs : new List<RedactionOcrLanguage> { RedactionOcrLanguage.nld };
        }

        /// <summary>
        /// Each of the four scenarios maps to its engine counterpart; any other value throws.
        /// </summary>
        private static FREngine.PDFExportScenarioEnum ToAbbyyScenario(RedactionExportScenario scenario) => scenario switch
        {
            RedactionExportScenario.MinSize => FREngine.PDFExportScenarioEnum.PDFESC_ExportScenarioMinSize,
            RedactionExportScenario.Balanced => FREngine.PDFExportScenarioEnum.PDFESC_ExportScenarioBalanced,
            RedactionExportScenario.MaxQuality => FREngine.PDFExportScenarioEnum.PDFESC_ExportScenarioMaxQuality,
            RedactionExportScenario.MaxSpeed => FREngine.PDFExportScenarioEnum.PDFESC_ExportScenarioMaxSpeed,
            _ => throw new Exception("Unhandled redaction export scenario: " + scenario)
        };

        /// <summary>
        /// Maps the colour picture formats as written here, including Lzw to ZipJpeg and Zip to
        /// Flate.
        /// </summary>
        private static FREngine.ColorPictureFormatsEnum ToAbbyyColorPictureFormat(RedactionColorPictureFormat format) => format switch
        {
            RedactionColorPictureFormat.Auto => FREngine.ColorPictureFormatsEnum.AutoFormat,
            RedactionColorPictureFormat.Jpeg => FREngine.ColorPictureFormatsEnum.Jpeg,
            RedactionColorPictureFormat.Jpeg2000 => FREngine.ColorPictureFormatsEnum.Jpeg2000,
            RedactionColorPictureFormat.Lzw => FREngine.ColorPictureFormatsEnum.ZipJpeg,
            RedactionColorPictureFormat.Zip => FREngine.ColorPictureFormatsEnum.Flate,
            _ => throw new Exception("Unhandled redaction color picture format: " + format)
        };

        /// <summary>
        /// Maps the black-and-white formats as written here, including CCITT4 to Raw.
        /// </summary>
        private static FREngine.BwPictureFormatsEnum ToAbbyyBwPictureFormat(RedactionBwPictureFormat format) => format switch
        {
            RedactionBwPictureFormat.Auto => FREngine.BwPictureFormatsEnum.AutoFormat,
            RedactionBwPictureFormat.CCITT4 => FREngine.BwPictureFormatsEnum.Raw,
            RedactionBwPictureFormat.JBIG2 => FREngine.BwPictureFormatsEnum.Jbig2,
            RedactionBwPictureFormat.JBIG2Lossless => FREngine.BwPictureFormatsEnum.Jbig2Lossless,
            _ => throw new Exception("Unhandled redaction BW picture format: " + format)
        };

        /// <summary>
        /// These helpers give the default for an absent element and otherwise defer to
        /// SettingsLoader, passing the optional flag through.
        /// </summary>
        private static int LoadInt(XmlNode node, string name, int defaultValue, bool optional) =>
            node.SelectSingleNode(name) is null ? defaultValue : SettingsLoader.LoadInteger(node, name, optional);

        private static bool LoadBool(XmlNode node, string name, bool defaultValue, bool optional) =>
            node.SelectSingleNode(name) is null ? defaultValue : SettingsLoader.LoadBoolean(node, name, optional);

        private static string LoadString(XmlNode node, string name, string defaultValue, bool optional) =>
            node.SelectSingleNode(name) is null ? defaultValue : SettingsLoader.LoadString(node, name, optional);

        private static Guid LoadGuid(XmlNode node, string name, Guid defaultValue, bool optional) =>
            node.SelectSingleNode(name) is null ? defaultValue : SettingsLoader.LoadGuid(node, name, optional);

        /// <summary>
        /// Each value becomes the inner text of a new child element; a null value is written as
        /// empty text.
        /// </summary>
        private static void Append(XmlDocument xml, XmlNode parent, string name, object value)
        {
            var element = xml.CreateElement(name);
            element.InnerText = value?.ToString() ?? string.Empty;
            parent.AppendChild(element);
        }
    }
}
