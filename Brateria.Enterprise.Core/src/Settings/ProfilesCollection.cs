/*
 * Keeps every settings profile group of the application as a static list and provides the lookup,
 * save, load, import and validation operations over those lists. Most operations find the groups
 * by reflection over the class's public static properties, skipping the computed AllProfiles and
 * AllFlowProfiles, and each property name doubles as the XML element name of its group.
 * LoadContentSettingsFromXml fills the lists from project XML and first calls InitializeEvents,
 * which connects static events on the settings and activity classes to the private lookup handlers
 * here. Those handlers, like other callers, resolve ids through LoadSettings. AddItemGlobal and
 * ReplaceItemGlobal bring profiles in from other projects and record old-to-new id pairs in
 * Global.UpdatedStoredIds, so that a second request for the same id reuses the first result.
 */
namespace Brateria.Enterprise.Core.Settings
{
  using System.Collections.Generic;
  using Brateria.Enterprise.Common;
  using Brateria.Enterprise.Common.Interfaces;
  using Brateria.Enterprise.Common.Settings;
  using Brateria.Enterprise.Activities.DossierManager.Settings;
  using Brateria.Enterprise.Activities.Agent.Settings;
  using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
  using Brateria.Enterprise.Activities.Extraction.Settings;
  using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
  using Brateria.Enterprise.Activities.ExportKc.Settings;
  using Brateria.Enterprise.Activities.FileConverter.Settings;
  using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
  using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
  using Brateria.Enterprise.Activities.ImageCleanup.Settings;
  using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;
  using Brateria.Enterprise.Activities.Inventory.Settings;
  using Brateria.Enterprise.Activities.MailNotification.Settings;
  using Brateria.Enterprise.Activities.Recognition.Settings;
  using Brateria.Enterprise.Activities.Redaction.Settings;
  using Brateria.Enterprise.Activities.Routing;
  using Brateria.Enterprise.Activities.Routing.Settings;
  using Brateria.Enterprise.Activities.Validation;
  using Brateria.Enterprise.Activities.Validation.Settings;
  using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
  using Brateria.Enterprise.Activities.ZoneSelection;
  using Brateria.Enterprise.Activities.ZoneSelection.Settings;
  using Brateria.Enterprise.Activities.DocReview;
  using System;
  using System.Linq;
  using System.Reflection;
  using System.Text.RegularExpressions;
  using System.Xml;

  /// <summary>
  /// Every member is static, so all code in the process shares one set of lists, and an instance of
  /// this class carries no state of its own.
  /// </summary>
  [Serializable]
  public class ProfilesCollection
  {
    /// <summary>
    /// Set by the first InitializeEvents call and never cleared, so the event handlers are attached
    /// at most once per process.
    /// </summary>
    private static bool _eventsInitialized;

    /// <summary>
    /// Only LoadSettings, LoadSettingsGlobal and RemoveItem take this lock. Saving, loading from
    /// XML and the global add and replace methods change the lists without it.
    /// </summary>
    private static readonly object _thisLock = new object();

    /// <summary>
    /// Each List&lt;SettingsProfile&gt; property below is a group. Reflection picks up any new
    /// public static property, so adding one also adds it to XML save and load, validation and the
    /// global lookups, and a property of another type would fail the "as
    /// List&lt;SettingsProfile&gt;" casts.
    /// </summary>
    public static List<SettingsProfile> EmailNotificationSettingsImportedOriginatorProfiles { get; set; }

    public static List<SettingsProfile> EmailNotificationSettingsImportedOtherProfiles { get; set; }

    public static List<SettingsProfile> EmailNotificationSettingsImportedForwardProfiles { get; set; }

    public static List<SettingsProfile> EmailNotificationSettingsErrorOriginatorProfiles { get; set; }

    public static List<SettingsProfile> EmailNotificationSettingsErrorOtherProfiles { get; set; }

    public static List<SettingsProfile> EmailNotificationSettingsErrorForwardProfiles { get; set; }

    public static List<SettingsProfile> OutgoingMailSettingsProfiles { get; set; }

    public static List<SettingsProfile> ArchiveSettingsImportedProfiles { get; set; }

    public static List<SettingsProfile> ArchiveSettingsErrorProfiles { get; set; }

    public static List<SettingsProfile> ContentSettingsProfiles { get; set; }

    public static List<SettingsProfile> ExtractionSettingsProfiles { get; set; }

    public static List<SettingsProfile> ValidationSettingsProfiles { get; set; }

    public static List<SettingsProfile> SelectionListValidationSettingsProfiles { get; set; }

    public static List<SettingsProfile> ZoneSelectionSettingsProfiles { get; set; }

    public static List<SettingsProfile> DocReviewSettingsProfiles { get; set; }

    public static List<SettingsProfile> FileInsertionSettingsProfiles { get; set; }

    public static List<SettingsProfile> StufImportSettingsProfiles { get; set; }

    public static List<SettingsProfile> StufExportSettingsProfiles { get; set; }

    public static List<SettingsProfile> ExportDossierManagerSettingsProfiles { get; set; }

    public static List<SettingsProfile> AgentSettingsProfiles { get; set; }

    public static List<SettingsProfile> ElasticFeederSettingsProfiles { get; set; }

    public static List<SettingsProfile> SoevSettingsProfiles { get; set; }

    public static List<SettingsProfile> MipSettingsProfiles { get; set; }

    public static List<SettingsProfile> PackageSettingsProfiles { get; set; }

    public static List<SettingsProfile> SortSettingsProfiles { get; set; }

    public static List<SettingsProfile> ScriptSettingsProfiles { get; set; }

    public static List<SettingsProfile> ScriptErrorSettingsProfiles { get; set; }

    public static List<SettingsProfile> SeparationSettingsProfiles { get; set; }

    public static List<SettingsProfile> MergeSettingsProfiles { get; set; }

    public static List<SettingsProfile> MetadataCleaningProfiles { get; set; }

    public static List<SettingsProfile> MetadataInventoryProfiles { get; set; }

    public static List<SettingsProfile> InventoryProfiles { get; set; }

    public static List<SettingsProfile> DupRemovalSettingsProfiles { get; set; }

    public static List<SettingsProfile> PdfTaggingSettingsProfiles { get; set; }

    public static List<SettingsProfile> RemovalSettingsProfiles { get; set; }

    public static List<SettingsProfile> ZoneRemovalSettingsProfiles { get; set; }

    public static List<SettingsProfile> RedactionSettingsProfiles { get; set; }

    public static List<SettingsProfile> RecognitionSettingsProfiles { get; set; }

    public static List<SettingsProfile> RoutingSettingsProfiles { get; set; }

    public static List<SettingsProfile> ClassificationSettingsProfiles { get; set; }

    public static List<SettingsProfile> ConvertSettingsProfiles { get; set; }

    public static List<SettingsProfile> BarcodeAnnotationSettingsProfiles { get; set; }

    public static List<SettingsProfile> TextAnnotationSettingsProfiles { get; set; }

    public static List<SettingsProfile> OcrSettingsProfiles { get; set; }

    public static List<SettingsProfile> OcrZoneSettingsProfiles { get; set; }

    public static List<SettingsProfile> BarcodeZoneSettingsProfiles { get; set; }

    public static List<SettingsProfile> BarcodeSettingsProfiles { get; set; }

    public static List<SettingsProfile> IcrSettingsProfiles { get; set; }

    public static List<SettingsProfile> OmrSettingsProfiles { get; set; }

    public static List<SettingsProfile> ImageCleanupSettingsProfiles { get; set; }

    public static List<SettingsProfile> ImageCleanupAdvancedSettingsProfiles { get; set; }

    public static List<SettingsProfile> PdfExportSettingsProfiles { get; set; }

    public static List<SettingsProfile> TifCompressionSettingsProfiles { get; set; }

    public static List<SettingsProfile> JpegCompressionSettingsProfiles { get; set; }

    public static List<SettingsProfile> KcAuthenticationProfiles { get; set; }
    public static List<SettingsProfile> DossierManagerAuthenticationProfiles { get; set; }

    public static List<SettingsProfile> AgentAuthenticationProfiles { get; set; }

    public static List<SettingsProfile> ExportKcProfiles { get; set; }
    
    public static List<SettingsProfile> ExportGeneralProfiles { get; set; }

    public static List<SettingsProfile> ExportExtInfoProfiles { get; set; }

    public static List<SettingsProfile> CompletionProcessedSettingsProfiles { get; set; }

    public static List<SettingsProfile> CompletionErrorSettingsProfiles { get; set; }

    /// <summary>
    /// Together with RuleProfiles this forms AllFlowProfiles. LoadContentSettingsFromXml empties
    /// both when hideDefaultLogic is set.
    /// </summary>
    public static List<SettingsProfile> WorkflowProfiles { get; set; }

    public static List<SettingsProfile> RuleProfiles { get; set; }

    public static List<SettingsProfile> FlowConditionSettingsProfiles { get; set; }

/// <summary>
/// Builds a new list on every read from the non-flow groups, with nulls dropped by Snapshot. Union
/// keeps only one of any entries that SettingsProfile equality treats as the same. ToList freezes
/// the result, so later changes to the groups do not show in a list already returned, and a group
/// property that is null makes the Where inside Snapshot throw.
/// </summary>
public static IEnumerable<SettingsProfile> AllProfiles
      {
          get
          {
              return Snapshot(EmailNotificationSettingsImportedOriginatorProfiles)
                  .Union(Snapshot(EmailNotificationSettingsImportedOtherProfiles))
                  .Union(Snapshot(EmailNotificationSettingsImportedForwardProfiles))
                  .Union(Snapshot(EmailNotificationSettingsErrorOriginatorProfiles))
                  .Union(Snapshot(EmailNotificationSettingsErrorOtherProfiles))
                  .Union(Snapshot(EmailNotificationSettingsErrorForwardProfiles))
                  .Union(Snapshot(OutgoingMailSettingsProfiles))
                  .Union(Snapshot(ArchiveSettingsImportedProfiles))
                  .Union(Snapshot(ArchiveSettingsErrorProfiles))
                  .Union(Snapshot(ExportExtInfoProfiles))
                  .Union(Snapshot(ContentSettingsProfiles))
                  .Union(Snapshot(ExtractionSettingsProfiles))
                  .Union(Snapshot(ValidationSettingsProfiles))
                  .Union(Snapshot(SelectionListValidationSettingsProfiles))
                  .Union(Snapshot(ZoneSelectionSettingsProfiles))
                  .Union(Snapshot(DocReviewSettingsProfiles))
                  .Union(Snapshot(FileInsertionSettingsProfiles))
                  .Union(Snapshot(StufImportSettingsProfiles))
                  .Union(Snapshot(StufExportSettingsProfiles))
                  .Union(Snapshot(ExportDossierManagerSettingsProfiles))
                  .Union(Snapshot(AgentSettingsProfiles))
                  .Union(Snapshot(ElasticFeederSettingsProfiles))
                  .Union(Snapshot(SoevSettingsProfiles))
                  .Union(Snapshot(MipSettingsProfiles))
                  .Union(Snapshot(PackageSettingsProfiles))
                  .Union(Snapshot(SortSettingsProfiles))
                  .Union(Snapshot(ScriptSettingsProfiles))
                  .Union(Snapshot(ScriptErrorSettingsProfiles))
                  .Union(Snapshot(SeparationSettingsProfiles))
                  .Union(Snapshot(MergeSettingsProfiles))
                  .Union(Snapshot(MetadataCleaningProfiles))
                  .Union(Snapshot(MetadataInventoryProfiles))
                  .Union(Snapshot(InventoryProfiles))
                  .Union(Snapshot(DupRemovalSettingsProfiles))
                  .Union(Snapshot(PdfTaggingSettingsProfiles))
                  .Union(Snapshot(RemovalSettingsProfiles))
                  .Union(Snapshot(ZoneRemovalSettingsProfiles))
                  .Union(Snapshot(RedactionSettingsProfiles))
                  .Union(Snapshot(RecognitionSettingsProfiles))
                  .Union(Snapshot(RoutingSettingsProfiles))
                  .Union(Snapshot(ClassificationSettingsProfiles))
                  .Union(Snapshot(ConvertSettingsProfiles))
                  .Union(Snapshot(BarcodeAnnotationSettingsProfiles))
                  .Union(Snapshot(TextAnnotationSettingsProfiles))
                  .Union(Snapshot(OcrSettingsProfiles))
                  .Union(Snapshot(OcrZoneSettingsProfiles))
                  .Union(Snapshot(BarcodeZoneSettingsProfiles))
                  .Union(Snapshot(BarcodeSettingsProfiles))
                  .Union(Snapshot(IcrSettingsProfiles))
                  .Union(Snapshot(OmrSettingsProfiles))
                  .Union(Snapshot(ImageCleanupSettingsProfiles))
                  .Union(Snapshot(ImageCleanupAdvancedSettingsProfiles))
                  .Union(Snapshot(PdfExportSettingsProfiles))
                  .Union(Snapshot(TifCompressionSettingsProfiles))
                  .Union(Snapshot(JpegCompressionSettingsProfiles))
                  .Union(Snapshot(KcAuthenticationProfiles))
                  .Union(Snapshot(ExportKcProfiles))
                  .Union(Snapshot(ExportGeneralProfiles))
                  .Union(Snapshot(FlowConditionSettingsProfiles))
                  .Union(Snapshot(CompletionProcessedSettingsProfiles))
                  .Union(Snapshot(CompletionErrorSettingsProfiles))
                  .ToList();
          }
      }

      /// <summary>
      /// Same construction as AllProfiles, limited to the workflow and rule groups.
      /// </summary>
      public static IEnumerable<SettingsProfile> AllFlowProfiles
      {
          get
          {
              return Snapshot(WorkflowProfiles)
                  .Union(Snapshot(RuleProfiles))
                  .ToList();
          }
      }

      /// <summary>
      /// Copies the non-null entries into an array, so the unions above work on a copy and not on
      /// the live list.
      /// </summary>
      private static SettingsProfile[] Snapshot(List<SettingsProfile> items)
      {
          return items.Where(item => item != null).ToArray();
      }

    /// <summary>
    /// Returns the stored instance whose Id matches, not a copy. An unknown id falls back to the
    /// entry at index 0, so a lookup never gives null, and an empty list throws
    /// ArgumentOutOfRangeException. Every Guid-based event handler below relies on this fallback.
    /// </summary>
    public static SettingsProfile LoadSettings(Guid id, List<SettingsProfile> settingsProfiles)
    {
      lock (_thisLock)
      {
        var settingsList = settingsProfiles.Where(a => a.Id == id).ToList();
        // Example: with the list [default(id D), custom(id C)], asking for C gives the custom
        // profile, and asking for an id not in the list gives the default.
        var settings = settingsList.Count > 0 ? settingsList[0] : settingsProfiles[0];
        // Runs on the returned instance, so a ScriptSettings read from the script or script-error
        // group gets its IsError flag set to match that group.
        ApplyScriptErrorCollectionState(settings, settingsProfiles);

        return settings;
      }
    }

    /// <summary>
    /// Searches the groups in the order reflection returns the properties and gives the first
    /// profile with the id, or null when no group has it. If the same id sits in two groups, the
    /// group met first wins.
    /// </summary>
    public static SettingsProfile LoadSettingsGlobal(Guid id)
    {
      lock (_thisLock)
      {
        var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);

        // The two computed properties are skipped by name because they are unions, not stored
        // groups.
        foreach (var p in properties.Where(p => !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles")))
        {
          var settingsList = p.GetValue(null) as List<SettingsProfile>;
          var settings = settingsList.FirstOrDefault(a => a.Id == id);
          if (settings != null)
          {
            return settings;
          }
        }

        return null;
      }
    }

    /// <summary>
    /// Removes the id from every group, so a profile stored in more than one group disappears from
    /// all of them.
    /// </summary>
    public static void RemoveItem(Guid id)
    {
      lock (_thisLock)
      {
        var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);

        foreach (var p in properties.Where(p => !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles")))
        {
          var settingsList = p.GetValue(null) as List<SettingsProfile>;
          settingsList.RemoveAll(a => a.Id == id);
        }
      }
    }

    /// <summary>
    /// Unlike LoadSettings there is no fallback and no lock. First throws InvalidOperationException
    /// when the id is missing. The edit works on whatever ObjectCopier.Clone returns, not on the
    /// stored instance.
    /// </summary>
    public static SettingsProfile LoadSettingsCopy(Guid id, List<SettingsProfile> settingsProfiles)
    {
      var output = ObjectCopier.Clone(settingsProfiles.First(a => a.Id == id));
      // The clone gets the same IsError handling as a profile read through LoadSettings.
      ApplyScriptErrorCollectionState(output, settingsProfiles);
      return output;
    }

    /// <summary>
    /// Three outcomes. An id found with bSaveAsNewProfile false replaces the stored entry in place.
    /// An id found with bSaveAsNewProfile true adds the object under a new Guid as a non-default
    /// profile. An id not found is appended with its own id. The IList must really be a
    /// List&lt;SettingsProfile&gt;, because the cast result is used without a null check.
    /// </summary>
    public static Guid SaveSettings(ISettingsObject settings, bool bSaveAsNewProfile, System.Collections.IList settingsProfilesList)
    {
      var settingsList = settingsProfilesList as List<SettingsProfile>;
      // The IsError flag is set from the target list before the entry is stored, so a script
      // profile saved into the error group carries IsError true.
      ApplyScriptErrorCollectionState(settings as SettingsProfile, settingsList);
      if (settingsList.Count(a => a.Id == settings.Id) > 0)
      {
        var originalSettings = settingsList.First(a => a.Id == settings.Id);
        if (!bSaveAsNewProfile)
        {
          // Replacing at the same index keeps the list order. Saving over index 0 therefore
          // changes what LoadSettings falls back to and what GetDefaultSettingsId returns.
          var originalSettingsIndex = settingsList.IndexOf(originalSettings);
          settingsList[originalSettingsIndex] = settings as SettingsProfile;
        }
        else
        {
          // The object passed in is changed and added. The old entry under the previous id stays
          // in the list next to it.
          settings.Id = Guid.NewGuid();
          (settings as SettingsProfile).IsDefault = false;
          settingsList.Add(settings as SettingsProfile);
        }
      }
      else
      {
        settingsList.Add(settings as SettingsProfile);
      }

      // Callers must use the returned id, because it differs from the id passed in when a new
      // profile was created.
      return settings.Id;
    }

    /// <summary>
    /// ScriptSettings live in both ScriptSettingsProfiles and ScriptErrorSettingsProfiles, and
    /// IsError is what tells them apart. The list is identified by reference, not by contents. Any
    /// other list, or a non-script profile, leaves the flag untouched.
    /// </summary>
    private static void ApplyScriptErrorCollectionState(SettingsProfile settings, List<SettingsProfile> settingsProfiles)
    {
      var scriptSettings = settings as Brateria.Enterprise.Activities.Scripting.Settings.ScriptSettings;
      if (scriptSettings == null || settingsProfiles == null)
      {
        return;
      }

      if (settingsProfiles == ScriptErrorSettingsProfiles)
      {
        scriptSettings.IsError = true;
        return;
      }

      if (settingsProfiles == ScriptSettingsProfiles)
      {
        scriptSettings.IsError = false;
      }
    }

    /// <summary>
    /// Serializes the stored and the edited profile to XML, deletes volatile and secret parts from
    /// both strings, and reports whether what remains differs. The profile with the same id must be
    /// in the list, or First throws. If the caller passes the stored instance itself, both strings
    /// match and the result is false.
    /// </summary>
    public static bool CheckSettingsChanged(ISettingsObject settings, System.Collections.IList settingsProfilesList)
    {
      var settingsList = settingsProfilesList as List<SettingsProfile>;

      var originalSettings = settingsList.First(a => a.Id == settings.Id);
      // The pattern removes a ModifiedDateTime attribute of 13 to 19 digits, slashes, colons or
      // spaces, whole PassWord and ZipFilePassWords elements, and a ReportingConnectionString
      // element starting with the fixed prefix in the pattern. Example: two profiles that differ
      // only in their timestamp or in a password compare as unchanged.
      var regex = new Regex("(ModifiedDateTime=\"[0-9/: ]{13,19}\")|(<PassWord>[^<]*</PassWord>)|(<ZipFilePassWords>[^<]*</ZipFilePassWords>)|(<ReportingConnectionString>BRATERIA:PWENC:v2:[^<]*</ReportingConnectionString>)");

      var oldSettings = regex.Replace(originalSettings.SaveToXml(new XmlDocument()).InnerXml, "");
      var newSettings = regex.Replace(((SettingsProfile)settings).SaveToXml(new XmlDocument()).InnerXml, "");

      return (!oldSettings.Equals(newSettings));
    }

    /// <summary>
    /// Prefers the profile from the given project. It falls back to any profile with the id, and
    /// gives null if none has it, as its callers take it (a review group without a loaded
    /// classification profile, the trainer without a review profile).
    /// </summary>
    public static SettingsProfile GetProfile(List<SettingsProfile> coll, Guid projectId, Guid id)
    {
      // A match on both id and project comes first. Without it, a profile with this id from a
      // linked project could be returned in place of the one from the requested project.
      var item = coll.FirstOrDefault(p => p.Id == id && p.ProjectId == projectId);
      if (item == null)
      {
        //Because settings singletons always return a current project, this could happen if the actual default profile is used. (Does not have parent project set)
        item = coll.FirstOrDefault(p => p.Id == id);
      }

      return item;
    }

    /// <summary>
    /// Returns the id of the entry at index 0 of the group that belongs to the activity type. The
    /// code treats that first entry as the group's default. An empty group makes the index throw
    /// ArgumentOutOfRangeException, and an activity type with no case reaches the throw at the end.
    /// </summary>
    public static Guid GetDefaultSettingsId(ActivityTypes activityType)
    {
      switch (activityType)
      {
        case ActivityTypes.Workflow:
          return WorkflowProfiles[0].Id;

        // Condition maps to the flow condition group, while RuleCondition below maps to
        // RuleProfiles.
        case ActivityTypes.Condition:
          return FlowConditionSettingsProfiles[0].Id;

        case ActivityTypes.CompletionProcessed:
          return CompletionProcessedSettingsProfiles[0].Id;

        case ActivityTypes.CompletionError:
          return CompletionErrorSettingsProfiles[0].Id;

        case ActivityTypes.RuleCondition:
          return RuleProfiles[0].Id;

        case ActivityTypes.ContentFilter:
          return ContentSettingsProfiles[0].Id;

        case ActivityTypes.ExportGeneral:
          return ExportGeneralProfiles[0].Id;

        // The notification activity names pair up with the groups as Fw to Forward, Reply to
        // Originator and Other to Other.
        case ActivityTypes.NotificationsImpFw:
          return EmailNotificationSettingsImportedForwardProfiles[0].Id;

        case ActivityTypes.NotificationsImpReply:
          return EmailNotificationSettingsImportedOriginatorProfiles[0].Id;

        case ActivityTypes.NotificationsImpOther:
          return EmailNotificationSettingsImportedOtherProfiles[0].Id;

        case ActivityTypes.NotificationsErrFw:
          return EmailNotificationSettingsErrorForwardProfiles[0].Id;

        case ActivityTypes.NotificationsErrReply:
          return EmailNotificationSettingsErrorOriginatorProfiles[0].Id;

        case ActivityTypes.NotificationsErrOther:
          return EmailNotificationSettingsErrorOtherProfiles[0].Id;

        // Plain Archiving uses the group for imported items, and ArchivingError uses the error
        // group.
        case ActivityTypes.Archiving:
          return ArchiveSettingsImportedProfiles[0].Id;

        case ActivityTypes.ArchivingError:
          return ArchiveSettingsErrorProfiles[0].Id;

        case ActivityTypes.AnnotationBarcode:
          return BarcodeAnnotationSettingsProfiles[0].Id;

        case ActivityTypes.AnnotationText:
          return TextAnnotationSettingsProfiles[0].Id;

        case ActivityTypes.Extraction:
          return ExtractionSettingsProfiles[0].Id;

        case ActivityTypes.Separation:
          return SeparationSettingsProfiles[0].Id;

        case ActivityTypes.Merging:
          return MergeSettingsProfiles[0].Id;

        case ActivityTypes.Conversion:
          return ConvertSettingsProfiles[0].Id;

        case ActivityTypes.Classification:
          return ClassificationSettingsProfiles[0].Id;

        case ActivityTypes.ExportKofaxCapture:
          return ExportKcProfiles[0].Id;

        case ActivityTypes.Removal:
          return RemovalSettingsProfiles[0].Id;

        case ActivityTypes.Validation:
          return ValidationSettingsProfiles[0].Id;

        case ActivityTypes.FileInsertion:
          return FileInsertionSettingsProfiles[0].Id;

        case ActivityTypes.Packaging:
          return PackageSettingsProfiles[0].Id;

        case ActivityTypes.Sorting:
          return SortSettingsProfiles[0].Id;

        case ActivityTypes.Scripting:
          return ScriptSettingsProfiles[0].Id;

        case ActivityTypes.Recognition:
          return RecognitionSettingsProfiles[0].Id;

        case ActivityTypes.Routing:
          return RoutingSettingsProfiles[0].Id;

        case ActivityTypes.ZoneRemoval:
          return ZoneRemovalSettingsProfiles[0].Id;

        case ActivityTypes.ZoneSelection:
          return ZoneSelectionSettingsProfiles[0].Id;

        case ActivityTypes.DocReview:
          return DocReviewSettingsProfiles[0].Id;

        case ActivityTypes.DupRemoval:
          return DupRemovalSettingsProfiles[0].Id;

        case ActivityTypes.ScriptingError:
          return ScriptErrorSettingsProfiles[0].Id;

        case ActivityTypes.ExportExtInfo:
          return ExportExtInfoProfiles[0].Id;

        // The Import activity uses the STUF import group.
        case ActivityTypes.Import:
          return StufImportSettingsProfiles[0].Id;

        case ActivityTypes.StufExporter:
          return StufExportSettingsProfiles[0].Id;

        case ActivityTypes.MipHandler:
          return MipSettingsProfiles[0].Id;

        case ActivityTypes.ExportDossierManager:
          return ExportDossierManagerSettingsProfiles[0].Id;

        case ActivityTypes.PdfTagging:
          return PdfTaggingSettingsProfiles[0].Id;

        case ActivityTypes.ElasticFeeder:
          return ElasticFeederSettingsProfiles[0].Id;

        case ActivityTypes.MetadataInventory:
          return MetadataInventoryProfiles[0].Id;

        case ActivityTypes.MetadataCleaning:
          return MetadataCleaningProfiles[0].Id;

        case ActivityTypes.Inventory:
          return InventoryProfiles[0].Id;

        case ActivityTypes.Agent:
          return AgentSettingsProfiles[0].Id;

        case ActivityTypes.SoevCollectionFeeder:
          return SoevSettingsProfiles[0].Id;

        case ActivityTypes.Redaction:
          return RedactionSettingsProfiles[0].Id;

        // Any activity type not listed above, including ones added to the enum later, throws here.
        default:
          throw new Exception("Unhandled acivitytype: " + activityType.ToString());
      }
    }

    /// <summary>
    /// Writes one element per group, named after the property, under xnNodeProfiles. Groups with no
    /// non-default profiles are written as empty elements. The loader reads groups from the path
    /// "Profiles/&lt;name&gt;", so for a round trip xnNodeProfiles needs to be an element named
    /// Profiles directly under the node given to LoadContentSettingsFromXml.
    /// </summary>
    public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeProfiles)
    {
      var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);

      XmlElement xeProfiles;

      foreach (var p in properties.Where(p => !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles")))
      {
        // Default profiles are never written to the XML.
        var profiles = (p.GetValue(null) as List<SettingsProfile>).Where(p => !p.IsDefault);

        var root = xml.CreateElement(p.Name);

        foreach (var profile in profiles)
        {
          // Each profile builds its element from the same XmlDocument. AppendChild only accepts
          // nodes owned by that document, so a profile must not create the element from another
          // one.
          xeProfiles = profile.SaveToXml(xml);
          root.AppendChild(xeProfiles);
        }

        xnNodeProfiles.AppendChild(root);
      }

      return xml;
    }

    /// <summary>
    /// Fills the groups from a project's XML and stamps each profile with projectId. With
    /// loadContent true each list is first replaced by an empty one. With false, profiles are
    /// merged into the existing lists, which is how linked projects are added. The optional flag is
    /// passed on to each profile's LoadFromXml. isFlowProfile enables, in the designer only, the
    /// name-based merging of OCR and barcode profiles, and hideDefaultLogic empties the workflow
    /// and rule lists.
    /// </summary>
    public static void LoadContentSettingsFromXml(XmlNode xnMain, bool loadContent, bool isFlowProfile, Guid projectId, bool optional = false, bool hideDefaultLogic = false)
    {
      // Connects the lookup events before any profile is read.
      InitializeEvents();
      var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
      XmlNodeList xnl = null;

      // Maps the id of an imported OCR or barcode profile to the id of a stored profile with the
      // same name. The mapping is applied to OCR, barcode and PDF export profiles only after every
      // group has been read, so profiles read later in the loop are rewritten too. Dictionary.Add
      // throws if the same imported id comes up twice.
      var addedPdfExportsReplacementParents = new Dictionary<Guid, Guid>();

      foreach (var p in properties.Where(p => !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles")))
      {
        // Both flow lists are emptied whatever loadContent is. The reset runs once for each of the
        // two flow properties.
        if (hideDefaultLogic && (p.Name.Equals("WorkflowProfiles") || p.Name.Equals("RuleProfiles")))
        {
          WorkflowProfiles = new List<SettingsProfile>();
          RuleProfiles = new List<SettingsProfile>();
          continue;
        }

        var nodeFound = false;

        // With loadContent false, the loaded profiles are merged into the existing lists. This is how
        // linked projects are added.
        if (loadContent)
        {
          // This makes a fresh list object, so code that held a reference to the old list does not
          // see the loaded profiles.
          p.SetValue(null, new List<SettingsProfile>());
        }
        Type profileType = null;
        // A group with no element in the XML keeps its list as it is, or empty when loadContent is
        // true, and is not checked by the count test below.
        XmlNode node = xnMain.SelectSingleNode("Profiles/" + p.Name);
        if (node != null)
        {
          if (node.ChildNodes.Count > 0)
          {
            // The type comes from an AssemblyQualifiedName attribute when the first child has any
            // attributes. Otherwise the element name is used as a type name.
            if(node.FirstChild.Attributes.Count > 0)
            {
              profileType = Type.GetType(node.FirstChild.Attributes["AssemblyQualifiedName"].Value);
            }
            else
            {
              // Type.GetType returns null for a name it cannot resolve. A plain full name only
              // resolves for types in the calling assembly or mscorlib. A null type leaves
              // nodeFound false, and the group is skipped without an error.
              profileType = Type.GetType(node.FirstChild.Name);
            }            
          }

          if (profileType != null)
          {
            nodeFound = true;
            // Only children whose element name equals the full name of the first child's type are
            // read. Children of any other type in the same group are ignored.
            xnl = xnMain.SelectNodes("Profiles/" + p.Name + "/" + profileType.FullName);
                      
            foreach (XmlNode xn in xnl)
            {
              // CreateInstance needs a public parameterless constructor on the profile type.
              var settings = Activator.CreateInstance(profileType) as SettingsProfile;
              // The returned tempProfile is what gets stored. The designer branch below reads Name
              // and Id from settings, the freshly created instance.
              var tempProfile = settings.LoadFromXml(xn, optional);
              tempProfile.ProjectId = projectId;

              // In the designer, an imported flow profile that has the same name as a stored OCR
              // or barcode profile (ignoring case) is redirected to the stored one, so references
              // to it end up on the stored profile.
              if ((isFlowProfile) && Global.ExecutingAssembly == ExecutingAssembly.Designer)
              {                
                if (settings is OcrSettings)
                {
                  // The profile being read is not in the list yet, so it can only match one stored
                  // earlier, whether by a previous load or by an earlier child of this group.
                  var newOcrProfile = OcrSettingsProfiles.FirstOrDefault(p => p.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase));

                  if (newOcrProfile != null)
                  {
                    var extractionSettings = LocatorsCollection.AllItems;
                    // Every locator is rewritten, and the id pair is also recorded for the final
                    // pass over OCR, barcode and PDF export profiles.
                    extractionSettings.ForEach(p => p.ReplaceComponentId(settings.Id, newOcrProfile.Id));
                    addedPdfExportsReplacementParents.Add(settings.Id, newOcrProfile.Id);

                    // Only non-default PDF export profiles that point at the imported OCR id are
                    // moved to the stored profile's id.
                    var pdfs = PdfExportSettingsProfiles.Where(p => (p as PdfExportSettings).PdfExportTypeSettings.OcrSettingsId.Equals(settings.Id) && !p.IsDefault).ToList();
                    foreach (var pdf in pdfs)
                    {
                      var pes = (PdfExportSettings)pdf;
                      pes.PdfExportTypeSettings.OcrSettingsId = newOcrProfile.Id;                                            
                    }

                    // Non-default recognition profiles that point at the imported OCR id are
                    // redirected in the same way.
                    var recogProfiles = RecognitionSettingsProfiles.Where(p => (p as RecognitionSettings).OcrSettingsId.Equals(settings.Id) && !p.IsDefault).ToList();
                    foreach (var recogProfile in recogProfiles)
                    {
                      var rs = (RecognitionSettings)recogProfile;
                      rs.OcrSettingsId = newOcrProfile.Id;                      
                    }
                  }
                }
                
                // The OCR branch above has no continue, so a matched imported OCR profile is still
                // stored below. A matched barcode profile is not stored.
                if (settings is BarcodeSettings)
                {
                  var newBarcodeProfile = BarcodeSettingsProfiles.FirstOrDefault(p => p.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase));

                  if (newBarcodeProfile != null)
                  {
                    // Only the barcode locators are rewritten for barcode profiles, while the OCR
                    // branch rewrites all locators.
                    var extractionSettings = LocatorsCollection.BarcodeLocators;
                    extractionSettings.ForEach(p => p.ReplaceComponentId(settings.Id, newBarcodeProfile.Id));             
                    
                    addedPdfExportsReplacementParents.Add(settings.Id, newBarcodeProfile.Id);
                    // Skips storing the imported barcode profile. After this, its id lives on only
                    // as a key in the replacement map.
                    continue;
                  }
                }
              }

              // When the list is null the profile is read but not stored anywhere.
              var generalSettings = p.GetValue(null) as List<SettingsProfile>;
              if (generalSettings != null)
              {
                // Nulls are removed so that the id checks below can read p.Id safely.
                generalSettings.RemoveAll(p => p == null);
                // Reloading a project replaces its own earlier copy of the profile, because both
                // id and project match.
                generalSettings.RemoveAll(p => (p.Id == tempProfile.Id && p.ProjectId == tempProfile.ProjectId));
                var otherIdSettings = generalSettings.Where(p => p != null).ToArray();
                // Example: project A already holds id X, and project B now brings in id X under a
                // name other than "Disabled", so loading stops with this exception. A profile
                // named "Disabled" (ignoring case) may share its id across projects.
                if (otherIdSettings.Any(p => p.Id.Equals(tempProfile.Id)) && !string.Equals(tempProfile.Name, "Disabled", StringComparison.OrdinalIgnoreCase))
                {
                  throw new Exception("Conflicting profile ids between projects " + tempProfile.Name + ". Please make sure each linked project has unique ids for all their components");
                }

                generalSettings.Add(tempProfile as SettingsProfile);
              }
            }
          }
          // A group whose profile type resolved must end up with at least one profile. A group
          // with an unresolved type loads nothing and does not throw. With loadContent false,
          // profiles already in the list count toward this check.
          var coll = p.GetValue(null) as List<SettingsProfile>;
          //Profiles can be loaded fully from an xml entry. But can be empty as well.
          if (coll != null && coll.Count == 0 && nodeFound)
          {
            throw new Exception("Settingsprofiles list was not filled correctly (" + p.Name +")");
          }
        }
      }

      // The final pass visits every OCR, barcode and PDF export profile, defaults included, since
      // ForEach has no IsDefault filter, and asks each to swap the imported id for the stored one.
      foreach (var replaceId in addedPdfExportsReplacementParents)
      {
        PdfExportSettingsProfiles.ForEach(p => p.ReplaceComponentId(replaceId.Key, replaceId.Value));
        BarcodeSettingsProfiles.ForEach(p => p.ReplaceComponentId(replaceId.Key, replaceId.Value));
        OcrSettingsProfiles.ForEach(p => p.ReplaceComponentId(replaceId.Key, replaceId.Value));
      }
    }

    /// <summary>
    /// Connects static events on settings, locator and activity classes to the lookups here, so
    /// those classes can turn ids into profiles through the events. The flag makes later calls
    /// return at once.
    /// </summary>
    public static void InitializeEvents()
    {
      //Do not do this double in studio.
      if (_eventsInitialized){ return; }
      _eventsInitialized = true;

      // Workflows are resolved by id through LoadSettings, like every Guid-based handler.
      RoutingSettings.GetWorkflowSettings += GetWorkflowSettings;
      ExtractionSettings.GetExtractionSettings += ExtractionSettings_GetExtractionSettings;
      // These classes all send new or replaced profiles to AddItemGlobal and ReplaceItemGlobal.
      ExtractionSettings.AddProfileGlobal += AddItemGlobal;
      ExtractionSettings.ReplaceProfileGlobal += ReplaceItemGlobal;
      EmailNotificationSettings.GetOutgoingMailSettings += EmailNotificationSettings_GetOutgoingMailSettings;
      PdfSettings.GetPdfExportSettings += PdfSettings_GetExportSettings;
      PdfExportTypeSettings.GetOcrSettings += GetOcrSettings;
      PdfExportTypeSettings.AddProfileGlobal += AddItemGlobal;
      PdfExportTypeSettings.ReplaceProfileGlobal += ReplaceItemGlobal;
      Validator.GetRecognitionSettings += Validator_GetRecognitionSettings;
      // ZoneSelector and DocReviewer share the Validator handler and get the same combined
      // recognition and cleanup list.
      ZoneSelector.GetRecognitionSettings += Validator_GetRecognitionSettings;
      ZoneSelectionSettings.GetXlsExportSettings += ZoneSelection_GetXlsExportSettings;
      DocReviewer.GetRecognitionSettings += Validator_GetRecognitionSettings;
      RecognitionSettings.GetOcrSettings += GetOcrSettings;
      RecognitionSettings.GetBarcodeSettings += GetBarcodeSettings;
      RecognitionSettings.GetPdfExportSettings += PdfSettings_GetExportSettings;
      RecognitionSettings.GetZoneRemovalSettings += GetZoneRemovalSettings;
      RecognitionSettings.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
      FormatLocator.GetExtractionOcrSettings += GetOcrSettings;
      BarcodeLocator.GetExtractionBarcodeSettings += GetBarcodeSettings;
      ZoneLocator.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
      ZoneLocator.AddProfileGlobal += AddItemGlobal;
      ZoneLocator.ReplaceProfileGlobal += ReplaceItemGlobal;
      ZoneLocatorOmrField.GetOmrSettings += GetOmrSettings;
      ZoneLocatorOmrField.AddProfileGlobal += AddItemGlobal;
      ZoneLocatorOmrField.ReplaceProfileGlobal += ReplaceItemGlobal;
      ZoneLocatorBarcodeField.GetBarcodeZoneSettings += GetBarcodeZoneSettings;
      ZoneLocatorBarcodeField.AddProfileGlobal += AddItemGlobal;
      ZoneLocatorBarcodeField.ReplaceProfileGlobal += ReplaceItemGlobal;
      ZoneLocatorRegField.GetOcrZoneSettings += GetOcrZoneSettings;
      ZoneLocatorRegField.AddProfileGlobal += AddItemGlobal;
      ZoneLocatorRegField.ReplaceProfileGlobal += ReplaceItemGlobal;
      RecognitionProfileSet.GetIcrSettings += GetIcrSettings;
      RecognitionProfileSet.GetOcrZoneSettings += GetOcrZoneSettings;
      RecognitionProfileSet.AddProfileGlobal += AddItemGlobal;
      RecognitionProfileSet.ReplaceProfileGlobal += ReplaceItemGlobal;
      BarcodeSettings.GetIncludedOcrSettings += GetOcrSettings;
      OcrSettings.GetIncludedBarcodeSettings += GetBarcodeSettings;
      RedactionSettings.GetOcrSettingsProfile += GetOcrSettings;
      TypeSettings.GetImageCleanupSettings += TypeSettings_GetImageCleanupSettings;
      TypeSettings.AddProfileGlobal += AddItemGlobal;
      TypeSettings.ReplaceProfileGlobal += ReplaceItemGlobal;
      BlankPageRemoval.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
      BlankPageRemoval.AddProfileGlobal += AddItemGlobal;
      BlankPageRemoval.ReplaceProfileGlobal += ReplaceItemGlobal;
      BaseRecognitionSettings.GetImageCleanupSettings += TypeSettings_GetImageCleanupSettings;
      BaseRecognitionSettings.GetImageCleanupSettings += TypeSettings_GetImageCleanupSettings;
      BaseRecognitionSettings.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
      BaseRecognitionSettings.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
      TifSettings.GetCompressionSettings += TifSettings_GetCompressionSettings;
      JpegSettings.GetCompressionSettings += JpegSettings_GetCompressionSettings;
      Brateria.Enterprise.Activities.ExportKc.Settings.ExportSettings.GetKcAuthentication += ExportSettings_GetKcAuthentication;
      Brateria.Enterprise.Activities.DossierManager.Settings.ExportSettings.GetDossierManagerAuthentication += ExportSettings_GetDossierManagerAuthentication;
      Brateria.Enterprise.Activities.Agent.Settings.AgentSettings.GetAgentAuthentication += ExportSettings_GetAgentAuthentication;
      ValidationProfileMapping.GetValidationSettings += ValidationProfileMapping_GetValidationSettings;
      SelectionListValidationSettings.GetValidationProfile += ValidationProfileMapping_GetValidationSettings;
      // Unlike the LoadSettings-based handlers, this lambda gives null for an unknown id, and only
      // entries of type SelectionListValidationSettings are considered.
      SelectionListPreparationSettings.GetProfile += (id) => SelectionListValidationSettingsProfiles.OfType<SelectionListValidationSettings>().FirstOrDefault(p => p.Id == id);
      ValidationProfileMapping.AddProfileGlobal += AddItemGlobal;
      ValidationProfileMapping.ReplaceProfileGlobal += ReplaceItemGlobal;
      // The router resolves recognition profiles by name, not by id.
      Router.GetRecognitionSettings += GetRecogSettingsByName;
    }

    /// <summary>
    /// Like every Guid handler below, this goes through LoadSettings. An unknown id therefore
    /// yields the group's first profile instead of null, and the explicit cast throws
    /// InvalidCastException if that entry is not of the target type.
    /// </summary>
    private static Common.Interfaces.IExtractionSettings ExtractionSettings_GetExtractionSettings(Guid arg)
    {
      return (ExtractionSettings)LoadSettings(arg, ExtractionSettingsProfiles);
    }

    /// <summary>
    /// Returns a new list joining six groups, with no id filter. Union keeps only one of any
    /// entries that equality treats as the same.
    /// </summary>
    private static List<SettingsProfile> Validator_GetRecognitionSettings()
    {
      return OcrSettingsProfiles.Union(BarcodeSettingsProfiles).Union(IcrSettingsProfiles).Union(OmrSettingsProfiles).Union(ImageCleanupSettingsProfiles).Union(ImageCleanupAdvancedSettingsProfiles).ToList();
    }

    /// <summary>
    /// The handler attached to the Xls export event reads from the ext-info export group.
    /// </summary>
    private static Brateria.Enterprise.Activities.ExtInfoExport.Settings.ExtInfoExportSettings ZoneSelection_GetXlsExportSettings(Guid arg)
    {
      return (Brateria.Enterprise.Activities.ExtInfoExport.Settings.ExtInfoExportSettings)LoadSettings(arg, ExportExtInfoProfiles);
    }

    private static ValidationSettings ValidationProfileMapping_GetValidationSettings(Guid arg)
    {
      return (ValidationSettings)LoadSettings(arg, ValidationSettingsProfiles);
    }

    private static OutgoingMailSettings EmailNotificationSettings_GetOutgoingMailSettings(Guid arg)
    {
      return (OutgoingMailSettings)LoadSettings(arg, OutgoingMailSettingsProfiles);
    }

    private static CleanupSettings TypeSettings_GetImageCleanupSettings(Guid arg)
    {
      return (CleanupSettings)LoadSettings(arg, ImageCleanupSettingsProfiles);
    }

    private static CleanupAdvancedSettings TypeSettings_GetImageCleanupAdvancedSettings(Guid arg)
    {
      return (CleanupAdvancedSettings)LoadSettings(arg, ImageCleanupAdvancedSettingsProfiles);
    }

    /// <summary>
    /// OCR profiles come before barcode profiles in the union, so when both groups have the name,
    /// ignoring case, the OCR one wins. The result is null when no name matches or when the match
    /// is not a BaseRecognitionSettings.
    /// </summary>
    private static SettingsProfile GetRecogSettingsByName(string name)
    {
      return OcrSettingsProfiles.Union(BarcodeSettingsProfiles).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) as BaseRecognitionSettings;
    }

    private static BaseRecognitionSettings GetOmrSettings(Guid arg)
    {
      return (BaseRecognitionSettings)LoadSettings(arg, OmrSettingsProfiles);
    }

    private static BaseRecognitionSettings GetOcrSettings(Guid arg)
    {
      return (BaseRecognitionSettings)LoadSettings(arg, OcrSettingsProfiles);
    }

    /// <summary>
    /// The zone OCR group is separate from OcrSettingsProfiles, so the same id is not looked up in
    /// both.
    /// </summary>
    private static BaseRecognitionSettings GetOcrZoneSettings(Guid arg)
    {
      return (BaseRecognitionSettings)LoadSettings(arg, OcrZoneSettingsProfiles);
    }

    /// <summary>
    /// Barcode zone ids resolve against their own group, not BarcodeSettingsProfiles.
    /// </summary>
    private static BaseRecognitionSettings GetBarcodeZoneSettings(Guid arg)
    {
      return (BaseRecognitionSettings)LoadSettings(arg, BarcodeZoneSettingsProfiles);
    }

    private static BaseRecognitionSettings GetIcrSettings(Guid arg)
    {
      return (BaseRecognitionSettings)LoadSettings(arg, IcrSettingsProfiles);
    }

    private static BaseRecognitionSettings GetBarcodeSettings(Guid arg)
    {
      return (BaseRecognitionSettings)LoadSettings(arg, BarcodeSettingsProfiles);
    }

    private static ZoneRemovalSettings GetZoneRemovalSettings(Guid arg)
    {
      return (ZoneRemovalSettings)LoadSettings(arg, ZoneRemovalSettingsProfiles);
    }

    private static PdfExportSettings PdfSettings_GetExportSettings(Guid arg)
    {
      return (PdfExportSettings)LoadSettings(arg, PdfExportSettingsProfiles);
    }

    private static Workflow GetWorkflowSettings(Guid arg)
    {
      return (Workflow)LoadSettings(arg, WorkflowProfiles);
    }

    private static Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings.TifCompressionSettings TifSettings_GetCompressionSettings(Guid arg)
    {
      return (TifCompressionSettings)LoadSettings(arg, TifCompressionSettingsProfiles);
    }

    private static Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings.JpegCompressionSettings JpegSettings_GetCompressionSettings(Guid arg)
    {
      return (JpegCompressionSettings)LoadSettings(arg, JpegCompressionSettingsProfiles);
    }

    /// <summary>
    /// Three authentication groups have handlers of the same shape but separate lists. Each casts
    /// to the AuthenticationSettings type of its own namespace.
    /// </summary>
    private static Brateria.Enterprise.Activities.ExportKc.Settings.AuthenticationSettings ExportSettings_GetKcAuthentication(Guid arg)
    {
      return (Brateria.Enterprise.Activities.ExportKc.Settings.AuthenticationSettings)LoadSettings(arg, KcAuthenticationProfiles);
    }

    private static Brateria.Enterprise.Activities.DossierManager.Settings.AuthenticationSettings ExportSettings_GetDossierManagerAuthentication(Guid arg)
    {
      return (Brateria.Enterprise.Activities.DossierManager.Settings.AuthenticationSettings)LoadSettings(arg, DossierManagerAuthenticationProfiles);
    }

    private static Brateria.Enterprise.Activities.Agent.Settings.AuthenticationSettings ExportSettings_GetAgentAuthentication(Guid arg)
    {
      return (Brateria.Enterprise.Activities.Agent.Settings.AuthenticationSettings)LoadSettings(arg, AgentAuthenticationProfiles);
    }

    /// <summary>
    /// The type must match exactly, so a subclass does not match its base type's list.
    /// ScriptSettings appear in two lists, so IsError tells the normal list from the error list.
    /// An empty list (the PDF tagging group, which has no default profile) matches nothing.
    /// </summary>
    private static bool IsMatchingProfileCollection(List<SettingsProfile> profiles, SettingsProfile item)
    {
      // Only the first entry's type is compared. A list whose later entries have other types is
      // still treated by that first type.
      if (profiles.Count == 0 || !profiles.First().GetType().Equals(item.GetType()))
      {
        return false;
      }

      var itemScript = item as Brateria.Enterprise.Activities.Scripting.Settings.ScriptSettings;
      if (itemScript != null)
      {
        var profileScript = profiles.First() as Brateria.Enterprise.Activities.Scripting.Settings.ScriptSettings;
        if (profileScript != null)
        {
          // Example: if ScriptSettingsProfiles starts with an entry whose IsError is false, a
          // script profile with IsError true is rejected there and can match
          // ScriptErrorSettingsProfiles instead.
          return itemScript.IsError == profileScript.IsError;
        }
      }

      return true;
    }

    /// <summary>
    /// Brings a profile from another project into the first group that matches its type, under a
    /// new Guid, and records the old-to-new pair in Global.UpdatedStoredIds. With duplicateIfExists
    /// a name clash is resolved by adding a copy under a numbered name. Without it, the existing
    /// profile's id is taken and nothing is added. Null and default profiles are ignored. When no
    /// group matches, the item is left unchanged.
    /// </summary>
    public static void AddItemGlobal(SettingsProfile item, bool duplicateIfExists)
    {
      if (item?.IsDefault ?? true)
      {
        return;
      }

      //No duplicate item, if allready Added	
      if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
      {
        item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;            
        return;
      }

      var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
      // The groups are searched in reflection order, and the first one IsMatchingProfileCollection
      // accepts takes the item.
      foreach (var p in properties.Where(p => p.GetValue(null) != AllProfiles && p.GetValue(null) != AllFlowProfiles))
      {
        var profiles = p.GetValue(null) as List<SettingsProfile>;
        if (IsMatchingProfileCollection(profiles, item))
        {
          var oldIdValue = item.Id;
          item.Id = Guid.NewGuid();
          if (profiles.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
          {
            if (duplicateIfExists)
            {
              // Example: with "Scan" and "Scan1" present, an incoming "Scan" tries "Scan1" and
              // then "Scan2", and is stored as "Scan2". The suffix is always added to the original
              // name, and the comparison ignores case.
              int i = 1;
              var newname = item.Name;
              while (profiles.Any(p => p.Name.Equals(newname, StringComparison.OrdinalIgnoreCase)))
              {
                newname = item.Name + (i++);
              }

              item.Name = newname;
              profiles.Add(item);
              Global.UpdatedStoredIds.Add(oldIdValue, item.Id);
            }
            else
            {
              // The new Guid given above is thrown away, the item takes the id of the stored
              // profile with the same name, and the item is not added.
              item.Id = profiles.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
              Global.UpdatedStoredIds.Add(oldIdValue, item.Id);
            }
            return;
          }

          profiles.Add(item);
          Global.UpdatedStoredIds.Add(oldIdValue, item.Id);
          return;
        }
      }
    }

    /// <summary>
    /// Like AddItemGlobal, except that a stored profile with the same name (ignoring case) is
    /// removed and the item is added in its place under a new Guid. Both the removed profile's id
    /// and the item's old id are mapped to the new id, so references to either can be redirected
    /// later.
    /// </summary>
    public static void ReplaceItemGlobal(SettingsProfile item)
    {
      if (item?.IsDefault ?? true) { return; }


      //No replacis needed, if allready Added
      if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
      {
        item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
        return;
      }


      var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
      foreach (var p in properties.Where(p => p.GetValue(null) != AllProfiles && p.GetValue(null) != AllFlowProfiles))
      {
        var profiles = p.GetValue(null) as List<SettingsProfile>;
        if (IsMatchingProfileCollection(profiles, item))
        {
          var oldIdValue = item.Id;
          item.Id = Guid.NewGuid();
          var oldItem = profiles.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
          if (oldItem != null)
          {
            // The removed profile's id is recorded first. If it equals the item's old id, the
            // ContainsKey check below skips the second Add.
            Global.UpdatedStoredIds.Add(oldItem.Id, item.Id);
            profiles.Remove(oldItem);
          }

          profiles.Add(item);
          if (!Global.UpdatedStoredIds.ContainsKey(oldIdValue))
          {
            Global.UpdatedStoredIds.Add(oldIdValue, item.Id);
          }

          return;
        }
      }
    }

    /// <summary>
    /// Asks every non-default profile in every group to swap references from oldId to newId.
    /// Default profiles are left as they are, and no lock is taken.
    /// </summary>
    public static void ReplaceIdGlobal(Guid oldId, Guid newId)
    {
      var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
      foreach (var p in properties.Where(p => !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles")))
      {
        var profiles = p.GetValue(null) as List<SettingsProfile>;
        foreach (var profile in profiles)
        {
          if (!profile.IsDefault)
          {
            profile.ReplaceComponentId(oldId, newId);
          }
        }
      }
    }

    /// <summary>
    /// Runs two checks on each group. First it reports duplicate names among profiles of the loaded
    /// configuration. Then it collects each non-default profile's own Validate results, stamped
    /// with the profile's id, type name and name.
    /// </summary>
    internal static IEnumerable<ValidateResult> ValidateAllItems()
    {
      var validateResults = new List<ValidateResult>();

      var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
      foreach (var p in properties.Where(p => !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles")))
      {
        var items = p.GetValue(null) as List<SettingsProfile>;

        // Only profiles whose ProjectId is Global.LoadedConfigId count, so names repeated by a
        // linked project are not reported. GroupBy compares names with case, so "Scan" and "scan"
        // are not flagged here, even though the global add and replace methods match names without
        // case.
        var nameCollisions =
            items.Where(p => p.ProjectId == Global.LoadedConfigId).Select(p => p.Name).GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key).ToList();

        if (nameCollisions.Any())
        {
          var nameClash = "Duplicate profile names in group '" + p.Name + "' : " + string.Join(", ", nameCollisions.Select(p => p));
          validateResults.Add(new ValidateResult(nameClash, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Profile, null));
        }
        
        foreach (var I in p.GetValue(null) as List<SettingsProfile>)
        {
          if (!I.IsDefault)
          {
            var retResult = I.Validate(null);            
            foreach (var result in retResult)
            {                                       
              result.ObjectId = I.Id;
              result.ObjectTypeString = I.GetType().Name;
              result.ObjectName = I.Name;

              // Results keep the BaseRecognition or Extraction object type so they can be told
              // apart. Every other result is relabelled as a profile result.
              if (result.ObjectType != ValidateResult.ObjectTypes.BaseRecognition
                  && result.ObjectType != ValidateResult.ObjectTypes.Extraction)
              {
                result.ObjectType = ValidateResult.ObjectTypes.Profile;
              }

              validateResults.Add(result);
            }
          }
        }
      }

      return validateResults;
    }
  }
}
