/*
 * Shows one group of settings profiles as a node in the designer's tree and drives the node's
 * context menu. The group chosen at construction picks the label, the icon and which static
 * ProfilesCollection lists are read. Every read of Profiles rebuilds the view-model rows from
 * those lists and scans workflows, locators, accounts and other profiles to record where each
 * profile is used. A change handler copies adds and removes on the rows back into the backing
 * lists and drops script documents. ComposeContextMenu builds the copy, paste, remove, edit and
 * replace-by commands, and RunContext dispatches them.
 */
using Brateria.Enterprise.Activities.Archive.Settings;
using Brateria.Enterprise.Activities.Separation.Settings;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AnnotationViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.CompressionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.KcViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.XmlViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FileInsertSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImportViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AgentViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.MipViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SeparationViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SortViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RedactionViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RemovalViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RoutingViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ScriptSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.EmailNotificationViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DossierManagerViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FlowConditionsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeZoneSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.IcrSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrZoneSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OmrSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DocReviewSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.StufViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.PdfTaggingViewModels;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ElasticFeederViewModels;
using Brateria.Enterprise.Activities.Sort.Settings;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneRemovalViewModel;
using Brateria.Enterprise.Activities.Agent.Settings;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Activities.PdfTagging.Settings;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Telerik.Windows.Data;
using System.Collections.Specialized;
using System.Windows;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProfilesViewModels;

/// <summary>
/// Base node for one profile group. Profiles is virtual, so a subclass can supply its own rows
/// instead of the switch over ProfileGroup.
/// </summary>
public class BaseProfilesViewModel : TreeViewHeaderViewModel
{
    /// <summary>
    /// Set once in the constructor. The switches in Name, Icon and Profiles all branch on it, so an
    /// instance always shows the same group.
    /// </summary>
    private readonly ProfileGroups _profileGroup;
    /// <summary>
    /// Created on the first read of Profiles and reused afterwards. The change handler is attached
    /// only when it is created, so later rebuilds never subscribe the handler a second time.
    /// </summary>
    private RadObservableCollection<ProfileViewModel> _profiles;
    /// <summary>
    /// Read and written only through BaseSettings. The static CoreSettings members used further
    /// down do not go through this field.
    /// </summary>
    private CoreSettings _settings;
    /// <summary>
    /// The row the context menu acts on. Copy, paste, remove and replace-by read it, and most of
    /// them return early or are disabled when it is null.
    /// </summary>
    private ProfileViewModel _selectedItem;

    /// <summary>
    /// The Icon assignment goes through the overridden setter into base.Icon. The overridden
    /// getter, however, returns a path chosen from the group. For every group listed in that
    /// switch, this value is therefore not what Icon reports.
    /// </summary>
    public BaseProfilesViewModel(CoreSettings settings, ProfileGroups profileGroup) : base(true, null, null)
    {
        _settings = settings;
        _profileGroup = profileGroup;
        Icon = "/Brateria.Enterprise.Designer;component/Images/a.account.png";
    }

    /// <summary>
    /// Copies changes made to the rows back into the static list each ProfileViewModel was built
    /// from, so that edits in the tree reach the stored settings. Only the first entry of NewItems
    /// or OldItems is read.
    /// </summary>
    private void Profiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // The profile is removed before it is added, so it ends up in the backing list
                // exactly once and at the end, whether or not it was there already. List.Remove
                // drops only the first match.
                List<SettingsProfile> addedProfiles = ((ProfileViewModel)e.NewItems[0]).Profiles;
                addedProfiles.Remove(((ProfileViewModel)e.NewItems[0]).SettingsProfile);
                addedProfiles.Add(((ProfileViewModel)e.NewItems[0]).SettingsProfile);
                break;
            case NotifyCollectionChangedAction.Remove:
                // Removing from the backing list is what deletes the profile from the stored
                // settings. RemoveProfile reaches this case through _profiles.Remove.
                List<SettingsProfile> removedProfiles = ((ProfileViewModel)e.OldItems[0]).Profiles;
                SettingsProfile removedProfile = ((ProfileViewModel)e.OldItems[0]).SettingsProfile;
                removedProfiles.Remove(removedProfile);
                // Script settings keep their document under a category chosen by IsError, either
                // "Error" or "Activities", so the same flag must decide which document is removed.
                // Other script objects are removed with a null category.
                if (removedProfile is Brateria.Enterprise.Activities.Scripting.Settings.ScriptSettings scriptSettings)
                    ScriptHandler.DocumentRemove(removedProfile.Name, scriptSettings.IsError ? "Error" : "Activities");
                else if (removedProfile is IScriptObject)
                    ScriptHandler.DocumentRemove(removedProfile.Name, null);
                break;
            // The Profiles getter clears and refills the collection on every read, and those
            // changes come through as these actions. They must leave the backing lists alone, or
            // every read of Profiles would alter the stored settings.
            case NotifyCollectionChangedAction.Replace:
            case NotifyCollectionChangedAction.Reset:
                break;
            // Any other action, such as Move, ends in this exception.
            default:
                throw new Exception("Unhandled profiles observablecollection action: " + e.Action.ToString());
        }
    }

    /// <summary>
    /// Raises the change notification on every set, even when the same instance is assigned again.
    /// </summary>
    public CoreSettings BaseSettings
    {
        get
        {
            return _settings;
        }
        set
        {
            _settings = value;
            OnPropertyChanged("BaseSettings");
        }
    }

    /// <summary>
    /// Announces on every assignment, including null and unchanged values. ComposeContextMenu and
    /// RunContext use whatever value is current when they run.
    /// </summary>
    public ProfileViewModel SelectedItem
    {
        get
        {
            return _selectedItem;
        }
        set
        {
            _selectedItem = value;
            OnPropertyChanged("SelectedItem");
        }
    }

    /// <summary>
    /// Editable name of the selected row. With nothing selected, the getter gives an empty string
    /// and the setter does nothing. Assigning the current name is skipped and raises no
    /// notification. A new name is written to the ProfileViewModel, and both SelectedItemValue and
    /// SelectedItem are announced so bindings on either one refresh.
    /// </summary>
    public string SelectedItemValue
    {
        get
        {
            if (_selectedItem != null)
                return _selectedItem.ProfileName;
            return "";
        }
        set
        {
            if (_selectedItem != null)
            {
                if (!_selectedItem.ProfileName.Equals(value))
                {
                    _selectedItem.ProfileName = value;
                    OnPropertyChanged("SelectedItemValue");
                    OnPropertyChanged("SelectedItem");
                }
            }
        }
    }

    /// <summary>
    /// Read-only, so the group cannot change after construction.
    /// </summary>
    public ProfileGroups ProfileGroup
    {
        get { return _profileGroup; }
    }

    /// <summary>
    /// Display label for the node. Most groups use localized resources and a few return fixed
    /// English text. Any group without a case here, such as ElasticFeeder, falls back to base.Name.
    /// The setter writes to base.Name, and the getter reports that value only for those unlisted
    /// groups.
    /// </summary>
    public override string Name
    {
        get
        {
            switch (ProfileGroup)
            {
                case ProfileGroups.Annotations:
                    return Resources.ProfileGroups_Annotations;
                case ProfileGroups.Agents:
                    return "Agents";
                case ProfileGroups.Archiving:
                    return Resources.ProfileGroups_Archiving;
                case ProfileGroups.Compression:
                    return Resources.ProfileGroups_Compression;
                // Import is labelled with the Content resource, which matches the
                // ContentSettingsProfiles list Profiles reads for this group.
                case ProfileGroups.Import:
                    return Resources.ProfileGroups_Content;
                case ProfileGroups.Conversion:
                    return Resources.ProfileGroups_Conversion;
                case ProfileGroups.Extraction:
                    return Resources.ProfileGroups_Extraction;
                case ProfileGroups.Validation:
                    return Resources.ProfileGroups_Validation;
                case ProfileGroups.FileInsertion:
                    return Resources.ProfileGroups_FileInsertion;
                case ProfileGroups.Stuf:
                    return "StUF";
                case ProfileGroups.Mip:
                    return "Microsoft Information Protection";
                case ProfileGroups.Export:
                    return Resources.ProfileGroups_Export;
                case ProfileGroups.ImageCleanup:
                    return Resources.ProfileGroups_ImageCleanup;
                case ProfileGroups.Inventory:
                    return "Inventory";
                case ProfileGroups.Notifications:
                    return Resources.ProfileGroups_Notifications;
                case ProfileGroups.Recognition:
                    return Resources.ProfileGroups_Recognition;
                case ProfileGroups.Separation:
                    return Resources.ProfileGroups_Separation;
                case ProfileGroups.Classification:
                    return Resources.ProfileGroups_Classification;
                case ProfileGroups.Merging:
                    return Resources.ProfileGroups_Merging;
                case ProfileGroups.DupRemoval:
                    return "Duplicates removal";
                case ProfileGroups.PdfTagging:
                    return "Pdf tagging";
                case ProfileGroups.Packaging:
                    return Resources.ProfileGroups_Packaging;
                case ProfileGroups.Sorting:
                    return Resources.ProfileGroups_Sorting;
                case ProfileGroups.Removal:
                    return Resources.ProfileGroups_Removal;
                case ProfileGroups.Redaction:
                    return "Redaction";
                case ProfileGroups.ZoneRemoval:
                    return Resources.ProfileGroups_ZoneRemoval;
                case ProfileGroups.Routing:
                    return Resources.ProfileGroups_Routing;
                case ProfileGroups.Scripting:
                    return Resources.ProfileGroups_Scripting;
                case ProfileGroups.Completion:
                    return Resources.ProfileGroups_Completion;
                case ProfileGroups.Condition:
                    return Resources.ProfileGroups_Condition;
                default:
                    return base.Name;
            }
        }
        set
        {
            base.Name = value;
        }
    }

    /// <summary>
    /// Rebuilds the rows from the static ProfilesCollection lists on every read, so the usage text
    /// is recomputed each time. The same collection instance is returned every time: bindings keep
    /// one reference, and OnPropertyChanged("Profiles") makes them read it again. Each read costs
    /// one GenerateProfilesList scan per list in the group.
    /// </summary>
    public virtual RadObservableCollection<ProfileViewModel> Profiles
    {
        get
        {
            // Lazy creation. This is the only place the handler is attached, so it is attached
            // once per instance.
            if (_profiles == null)
            {
                _profiles = [];
                _profiles.CollectionChanged += Profiles_CollectionChanged;
            }

            // Notifications are held while the collection is cleared and refilled, so views are
            // not told about each profile separately.
            _profiles.SuspendNotifications();
            _profiles.Clear();
            // Each list in a group becomes a run of rows tagged with a type description and the
            // view-model type used to edit it. Rows appear in the order of the AddRange calls. A
            // group without a case, such as ElasticFeeder, gives an empty collection.
            switch (ProfileGroup)
            {
                case ProfileGroups.Archiving:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ArchiveSettingsErrorProfiles, Resources.ProfilesView_Archive_Error, typeof(ArchivingViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ArchiveSettingsImportedProfiles, Resources.ProfilesView_Archive_Imported, typeof(ArchivingViewModel)));
                    break;
                case ProfileGroups.Annotations:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.BarcodeAnnotationSettingsProfiles, Resources.ProfilesView_Annotation_Barcode, typeof(BarcodeAnnotationViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.TextAnnotationSettingsProfiles, Resources.ProfilesView_Annotation_Text, typeof(TextAnnotationViewModel)));
                    break;
                case ProfileGroups.Agents:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.AgentSettingsProfiles, "Agents", typeof(AgentViewModel)));
                    break;
                case ProfileGroups.Compression:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.TifCompressionSettingsProfiles, Resources.ProfilesView_Compression_TIFF, typeof(TifCompressionSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.JpegCompressionSettingsProfiles, Resources.ProfilesView_Compression_JPG, typeof(JpegCompressionSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.PdfExportSettingsProfiles, Resources.ProfilesView_Compression_PDF, typeof(PdfExportSettingsViewModel)));
                    break;
                case ProfileGroups.Conversion:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ConvertSettingsProfiles, Resources.ProfilesView_Conversion, typeof(ConvertSettingsViewModel)));
                    break;
                case ProfileGroups.Extraction:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ExtractionSettingsProfiles, Resources.ProfilesView_Extraction, typeof(ExtractionSettingsViewModel)));
                    break;
                case ProfileGroups.Validation:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ValidationSettingsProfiles, Resources.ProfilesView_Validation, typeof(ValidationSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.SelectionListValidationSettingsProfiles, "Selectielijstvalidatie", typeof(SelectionListValidationSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ZoneSelectionSettingsProfiles, Resources.ProfilesView_ZoneSelection, typeof(ZoneSelectionSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.DocReviewSettingsProfiles, "Document review profiles", typeof(DocReviewSettingsViewModel)));
                    break;
                case ProfileGroups.FileInsertion:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.FileInsertionSettingsProfiles, Resources.ProfilesView_FileInsert, typeof(FileInsertionViewModel)));
                    break;
                case ProfileGroups.Stuf:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.StufImportSettingsProfiles, "StUF import settings", typeof(StufImportViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.StufExportSettingsProfiles, "StUF export settings", typeof(StufExportViewModel)));
                    break;
                case ProfileGroups.Mip:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.MipSettingsProfiles, "Microsoft Information Protection", typeof(MipViewModel)));
                    break;
                case ProfileGroups.Separation:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.SeparationSettingsProfiles, Resources.ProfilesView_Separation, typeof(SeparationViewModel)));
                    break;
                case ProfileGroups.Classification:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ClassificationSettingsProfiles, Resources.ProfilesView_Classification, typeof(Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels.ClassificationViewModel)));
                    break;
                case ProfileGroups.Merging:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.MergeSettingsProfiles, Resources.ProfilesView_Merging, typeof(MergeViewModel)));
                    break;
                case ProfileGroups.DupRemoval:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.DupRemovalSettingsProfiles, "Duplicates removal", typeof(DupRemovalViewModel)));
                    break;
                case ProfileGroups.PdfTagging:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.PdfTaggingSettingsProfiles, "Pdf tagging", typeof(PdfTaggingViewModel)));
                    break;
                case ProfileGroups.Packaging:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.PackageSettingsProfiles, Resources.ProfilesView_Packaging, typeof(PackageViewModel)));
                    break;
                case ProfileGroups.Sorting:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.SortSettingsProfiles, Resources.ProfilesView_Sorting, typeof(SortViewModel)));
                    break;
                case ProfileGroups.Removal:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.RemovalSettingsProfiles, Resources.ProfilesView_Removal, typeof(RemovalViewModel)));
                    break;
                case ProfileGroups.Redaction:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.RedactionSettingsProfiles, "Redaction", typeof(RedactionViewModel)));
                    break;
                case ProfileGroups.ZoneRemoval:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ZoneRemovalSettingsProfiles, Resources.ProfileGroups_ZoneRemoval, typeof(ZoneRemovalViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.MetadataCleaningProfiles, "Metadata cleaning", typeof(MetadataCleaningViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.MetadataInventoryProfiles, "Metadata inventory", typeof(MetadataInventoryViewModel)));
                    break;
                case ProfileGroups.Routing:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.RoutingSettingsProfiles, Resources.ProfilesView_Routing, typeof(RoutingViewModel)));
                    break;
                // Both script lists use ScriptActivityViewModel. The list object a row carries is
                // what later tells ApplyScriptProfileCollectionState whether the profile counts as
                // an error script.
                case ProfileGroups.Scripting:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ScriptSettingsProfiles, Resources.ProfilesView_Scripting, typeof(ScriptActivityViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ScriptErrorSettingsProfiles, "Script error profiles", typeof(ScriptActivityViewModel)));
                    break;
                case ProfileGroups.Recognition:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.RecognitionSettingsProfiles, Resources.ProfilesView_Recognition, typeof(RecognitionViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.OcrSettingsProfiles, Resources.ProfilesView_Recognition_OCR, typeof(OcrSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.OcrZoneSettingsProfiles, Resources.ProfilesView_Recognition_OCR_Zonal, typeof(OcrZoneSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.BarcodeSettingsProfiles, Resources.ProfilesView_Recognition_Barcode, typeof(BarcodeSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.BarcodeZoneSettingsProfiles, Resources.ProfilesView_Recognition_Barcode_Zonal, typeof(BarcodeZoneSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.IcrSettingsProfiles, Resources.ProfilesView_Recognition_ICR, typeof(IcrSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.OmrSettingsProfiles, Resources.ProfilesView_Recognition_OMR, typeof(OmrSettingsViewModel)));
                    break;
                // Seven lists share this group: outgoing mail profiles first, then six email
                // notification lists, each shown under its own description.
                case ProfileGroups.Notifications:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.OutgoingMailSettingsProfiles, Resources.ProfilesView_Notification_Outgoing, typeof(OutgoingMailSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.EmailNotificationSettingsErrorOtherProfiles, Resources.ProfilesView_Notification_Other_Error, typeof(EmailNotificationViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.EmailNotificationSettingsImportedOtherProfiles, Resources.ProfilesView_Notification_Other, typeof(EmailNotificationViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.EmailNotificationSettingsErrorForwardProfiles, Resources.ProfilesView_Notification_Forward_Error, typeof(EmailNotificationViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.EmailNotificationSettingsErrorOriginatorProfiles, Resources.ProfilesView_Notification_Reply_Error, typeof(EmailNotificationViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.EmailNotificationSettingsImportedForwardProfiles, Resources.ProfilesView_Notification_Forward, typeof(EmailNotificationViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.EmailNotificationSettingsImportedOriginatorProfiles, Resources.ProfilesView_Notification_Reply, typeof(EmailNotificationViewModel)));
                    break;
                case ProfileGroups.ImageCleanup:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ImageCleanupSettingsProfiles, Resources.ProfilesView_Cleanup_Standard, typeof(ImageCleanupSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ImageCleanupAdvancedSettingsProfiles, Resources.ProfilesView_Cleanup_Advanced, typeof(ImageCleanupAdvancedSettingsViewModel)));
                    break;
                case ProfileGroups.Inventory:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.InventoryProfiles, "Inventory profiles", typeof(InventoryViewModel)));
                    break;
                // Authentication profiles and export profiles sit in one group. For a list whose
                // first profile implements IAuthenticationSettings, GenerateProfilesList reports
                // the workflows whose export activities point to each profile.
                case ProfileGroups.Export:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.DossierManagerAuthenticationProfiles, "DossierManager authentication profiles", typeof(DossierManagerAuthenticationViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ExportDossierManagerSettingsProfiles, "DossierManager profiles", typeof(DossierManagerViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ExportGeneralProfiles, Resources.ProfilesView_Export_General, typeof(GeneralSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ExportExtInfoProfiles, "ExtInfo Profiles", typeof(ExtInfoExportViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ElasticFeederSettingsProfiles, "Elastic Feeder Profiles", typeof(ElasticFeederViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ExportKcProfiles, Resources.ProfilesView_Export_Kofax, typeof(KcSettingsViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.KcAuthenticationProfiles, Resources.ProfilesView_Export_Kofax_Authentication, typeof(KcAuthenticationViewModel)));
                    break;
                case ProfileGroups.Completion:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.CompletionProcessedSettingsProfiles, "Completion processed profiles", typeof(CompletionViewModel)));
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.CompletionErrorSettingsProfiles, "Completion error profiles", typeof(CompletionViewModel)));
                    break;
                case ProfileGroups.Condition:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.FlowConditionSettingsProfiles, Resources.ProfilesView_Condition, typeof(FlowConditionSettingsViewModel)));
                    break;
                case ProfileGroups.Import:
                    _profiles.AddRange(GenerateProfilesList(ProfilesCollection.ContentSettingsProfiles, Resources.ProfilesView_Content, typeof(BaseImportSettingsViewModel)));
                    break;
            }
            _profiles.ResumeNotifications();

            return _profiles;
        }
        set
        {
        }
    }

    /// <summary>
    /// Picks the image path from the group on every read. The setter only stores into base.Icon,
    /// which this getter never returns. Several groups share an image: for example, Recognition
    /// uses the Extraction image, and Completion and Condition use the Scripting image. A group
    /// with no case gets an empty path rather than base.Icon.
    /// </summary>
    public override string Icon
    {
        get
        {
            string str;
            switch (_profileGroup)
            {
                case ProfileGroups.Annotations:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.annotation.png";
                    break;
                case ProfileGroups.Agents:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.agent.png";
                    break;
                case ProfileGroups.Archiving:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.archive.png";
                    break;
                case ProfileGroups.Compression:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.compression.png";
                    break;
                case ProfileGroups.Import:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.import.png";
                    break;
                case ProfileGroups.Conversion:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.convert.png";
                    break;
                case ProfileGroups.Export:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.export.png";
                    break;
                case ProfileGroups.Extraction:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.extraction.png";
                    break;
                case ProfileGroups.Validation:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.validation.png";
                    break;
                case ProfileGroups.FileInsertion:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png";
                    break;
                case ProfileGroups.Stuf:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.stuf.png";
                    break;
                case ProfileGroups.Mip:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png";
                    break;
                case ProfileGroups.ImageCleanup:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.imagecleanup.png";
                    break;
                case ProfileGroups.Inventory:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.metadatainventory.png";
                    break;
                case ProfileGroups.Notifications:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.notification.png";
                    break;
                case ProfileGroups.Recognition:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.extraction.png";
                    break;
                case ProfileGroups.Separation:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.separate.png";
                    break;
                case ProfileGroups.Classification:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.classification.png";
                    break;
                case ProfileGroups.Merging:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.merge.png";
                    break;
                case ProfileGroups.DupRemoval:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.duplicateremoval.png";
                    break;
                case ProfileGroups.ElasticFeeder:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.elastic.png";
                    break;
                case ProfileGroups.PdfTagging:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.convert.png";
                    break;
                case ProfileGroups.Packaging:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.package.png";
                    break;
                case ProfileGroups.Sorting:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.sort.png";
                    break;
                case ProfileGroups.Removal:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.removal.png";
                    break;
                case ProfileGroups.Redaction:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.zoneremoval.png";
                    break;
                case ProfileGroups.ZoneRemoval:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.zoneremoval.png";
                    break;
                case ProfileGroups.Routing:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.routing.png";
                    break;
                case ProfileGroups.Scripting:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.script.png";
                    break;
                case ProfileGroups.Completion:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.script.png";
                    break;
                case ProfileGroups.Condition:
                    str = "/Brateria.Enterprise.Designer;component/Images/a.script.png";
                    break;
                default:
                    str = "";
                    break;
            }
            return str;
        }
        set
        {
            base.Icon = value;
        }
    }

    /// <summary>
    /// Puts the selected profile on the designer clipboard under its assembly-qualified type name.
    /// CanPasteProfile and PasteProfileWithDialog look for that same key, so a copy can only be
    /// pasted onto a row whose profile has exactly the same runtime type. Any exception becomes an
    /// error popup instead of propagating.
    /// </summary>
    private void CopyProfile()
    {
        try
        {
            if (SelectedItem != null)
            {
                // Before copying, a script profile's IsError is set to match the list it sits in:
                // true in the error list, false in the main script list. The copy therefore
                // carries the flag of where it came from.
                ApplyScriptProfileCollectionState(SelectedItem.SettingsProfile, SelectedItem.Profiles);

                SettingsProfile profileToCopy = SelectedItem.SettingsProfile;
                // StoreItems is called before SetData, and UnStoreItems runs in the finally. The
                // clipboard receives the profile in its stored state, and the live object is
                // returned to its usual state whether SetData succeeds or throws.
                profileToCopy.StoreItems();

                try
                {
                    DesignerClipboard.SetData(profileToCopy.GetType().AssemblyQualifiedName!, profileToCopy);
                }
                finally
                {
                    profileToCopy.UnStoreItems();
                }

            }
        }
        catch (Exception ex)
        {
            MessageHandler.SendPopupError(string.Format(Resources.Message_Error_ProfileCopy_Title, SelectedItem.ProfileName), ex.Message);
        }
    }

    /// <summary>
    /// True only when a row is selected and the clipboard holds data under that row's exact type
    /// name. The order of the &amp;&amp; matters: profileType is null when nothing is selected, and
    /// the null check runs first, so AssemblyQualifiedName is never read on null.
    /// </summary>
    private bool CanPasteProfile()
    {
        Type profileType = SelectedItem?.SettingsProfile.GetType();

        return SelectedItem != null && DesignerClipboard.ContainsData(profileType.AssemblyQualifiedName!);
    }

    /// <summary>
    /// Pastes the clipboard profile into the selected row's group. Returning early skips the final
    /// Profiles notification. Errors are shown in a popup titled with the pasted name, and on every
    /// path the finally clears Global.UpdatedStoredIds.
    /// </summary>
    private void PasteProfileWithDialog()
    {
        // Stays empty unless the conflict dialog is confirmed, so the error title only carries a
        // name after that point.
        string name = "";

        try
        {
            if (!CanPasteProfile())
                return;

            Type profileType = SelectedItem.SettingsProfile.GetType();

            // Rejects data stored under this key that is not an instance of the selected profile's
            // type. Either failure throws, and the exception ends in the error popup.
            if (!DesignerClipboard.TryGetData<SettingsProfile>(profileType.AssemblyQualifiedName!, out SettingsProfile profileToPaste) || !profileType.IsInstanceOfType(profileToPaste))
                throw new InvalidOperationException($"Clipboard data does not contain a valid '{profileType.Name}' profile");

            // With preserveErrorState, a script pasted into the main script list keeps its
            // IsError. When IsError is true the condition fails and the flag stays true; when it
            // is false, clearing it changes nothing. Pasting into the error list always sets the
            // flag to true.
            ApplyScriptProfileCollectionState(profileToPaste, SelectedItem.Profiles, preserveErrorState: true);
            // A fresh id keeps the pasted profile from sharing an id with the copied one.
            // References elsewhere are matched by id, as in ReplaceProfile and
            // GenerateProfilesList.
            profileToPaste.Id = Guid.NewGuid();

            (PasteComponentItem conflictRoot, List<PasteComponentItem> autoRenamed) =
                PasteProfileDialogViewModel.CollectConflicts(profileToPaste);

            // A non-null conflict root means the pasted profile clashes with existing items, and
            // the dialog is shown so the user can choose a name. autoRenamed is passed through to
            // the dialog unchanged.
            if (conflictRoot != null)
            {
                PasteProfileDialogViewModel vm = new(conflictRoot, autoRenamed);
                PasteProfileDialog dialog = new() { DataContext = vm, Owner = Application.Current.MainWindow };
                // The dialog is modal and owned by the main window, so the code after this line
                // runs only once it closes.
                dialog.ShowDialog();

                if (!vm.Confirmed)
                    return;

                // Script objects take the new name through NameNoScriptUpdate; other profiles take
                // it through Name.
                if (profileToPaste is IScriptObject scriptObject)
                    scriptObject.NameNoScriptUpdate = vm.PastedName;
                else
                    profileToPaste.Name = vm.PastedName;

                name = vm.PastedName;
                vm.ApplyToCollections();
                ScriptHandler.RemoveGeneratedActivityScriptsForErrorProfiles();
            }
            else
            {
                // With no conflicts, no dialog is shown and Global.UpdatedStoredIds gets a new
                // instance. The finally sets it back to null on whichever path ran.
                Global.UpdatedStoredIds = new();
            }



            // Runs on both paths, after any name chosen in the dialog has been applied.
            profileToPaste.UnStoreItems();

            // The locator, database, validation rule, field formatter and project trees are each
            // told to refresh, so those views read their collections again after the paste.
            foreach (LocatorsViewModel lvm in LocatorViewModels.LocatorsCollectionViewModel.Instance.TreeViewItems)
            {
                lvm.RefreshCollection();
            }

            foreach (DatabasesViewModel lvm in DatabasesCollectionViewModel.Instance.TreeViewItems)
            {
                lvm.RefreshCollection();
            }

            foreach (ValidationRulesViewModel lvm in ValidationRulesCollectionViewModel.Instance.TreeViewItems)
            {
                lvm.RefreshCollection();
            }

            foreach (FieldFormattersViewModel lvm in FieldFormattersCollectionViewModel.Instance.TreeViewItems)
            {
                lvm.RefreshCollection();
            }

            foreach (ProjectsViewModel lvm in ProjectsCollectionViewModel.Instance.TreeViewItems)
            {
                lvm.RefreshCollection();
            }


            MessageHandler.SendMessage($"Profile '{profileToPaste.Name}' pasted");

        }
        catch (Exception ex)
        {
            MessageHandler.SendPopupError(string.Format(Resources.Message_Error_ProfilePaste_Title, name), ex.Message);
        }
        finally
        {
            Global.UpdatedStoredIds = null;
        }
        // Reached after a successful paste or a caught error, but not after the early returns. The
        // group's rows are rebuilt only in those two cases.
        OnPropertyChanged("Profiles");
    }

    /// <summary>
    /// Sets a script profile's IsError from which list object it is given, compared by reference
    /// rather than by contents. Non-script profiles, and lists other than the two script lists, are
    /// left untouched. In the error list the flag is always set. In the main list it is cleared
    /// unless preserveErrorState is true and the flag is already set.
    /// </summary>
    private static void ApplyScriptProfileCollectionState(SettingsProfile settingsProfile, List<SettingsProfile> profiles, bool preserveErrorState = false)
    {
        if (settingsProfile is not Brateria.Enterprise.Activities.Scripting.Settings.ScriptSettings scriptSettings)
            return;

        if (ReferenceEquals(profiles, ProfilesCollection.ScriptErrorSettingsProfiles))
        {
            scriptSettings.IsError = true;
            return;
        }

        if (ReferenceEquals(profiles, ProfilesCollection.ScriptSettingsProfiles) && (!preserveErrorState || !scriptSettings.IsError))
        {
            scriptSettings.IsError = false;
        }
    }

    /// <summary>
    /// Refuses removal while CoreSettings.IsComponentInUse reports the id as referenced, and shows
    /// a popup instead. Otherwise, removing the row from _profiles fires the Remove case of
    /// Profiles_CollectionChanged, which deletes the profile from its backing list and drops any
    /// script document. The Profiles notification then rebuilds the rows.
    /// </summary>
    private void RemoveProfile()
    {
        if (SelectedItem == null)
            return;

        // The name is captured first because the message is sent after the row has been removed.
        string profileName = SelectedItem.ProfileName;
        if (CoreSettings.IsComponentInUse(SelectedItem.Id))
        {
            MessageHandler.SendPopupError("Cannot remove component", "The component is still in use in other profiles, locators or validation rules. Please remove all links before removing.");
        }
        else
        {
            _profiles.Remove(SelectedItem);
            MessageHandler.SendMessage($"Profile '{profileName}' Removed");
            OnPropertyChanged("Profiles");
        }
    }

    /// <summary>
    /// Builds one row per profile in a backing list. Each row carries the type description, the
    /// backing list, the editor view-model type, a callback that announces Profiles, and a usage
    /// string naming what refers to the profile. Which references are searched depends on the
    /// runtime type of profiles[0], so the code expects a list to hold one kind of profile. An
    /// empty list gives no rows and never reads profiles[0].
    /// </summary>
    protected RadObservableCollection<ProfileViewModel> GenerateProfilesList(List<SettingsProfile> profiles, string typeDesc, Type vmType)
    {
        // Set by the type branches that supply the whole usage for the list; while it stays false,
        // the workflow scan at the end also runs. It is never reset, but every check reads
        // profiles[0], so it has the same value for every profile in the list.
        bool known = false;

        RadObservableCollection<ProfileViewModel> prfs = [];

        prfs.SuspendNotifications();

        string use = "";
        foreach (SettingsProfile p in profiles)
        {
            // Reset for each profile. Each match is appended with " ; " in front unless the string
            // is still empty, so two workflows A and B using a profile give "A ; B". Prefixes such
            // as [Loc] or [RecogProfile] mark the kind of referrer.
            use = "";

            // Authentication profiles are found through export settings. A workflow is named once
            // for each activity whose export settings point to this id, so a workflow with two
            // such activities appears twice.
            if (profiles[0] is IAuthenticationSettings)
            {
                known = true;
                foreach (Workflow w in ProfilesCollection.WorkflowProfiles)
                {
                    foreach (IActivityContainer act in w.Activities.Where(a => a.ActivitySettings is IExportSettings && ((a.ActivitySettings as IExportSettings).AuthenticationSettingsId.Equals(p.Id))))
                    {
                        use += (use.Equals("") ? "" : " ; ") + w.Name;
                    }
                }
            }
            // An outgoing mail profile can be used by notification profiles in any of the six
            // email lists. It can also be the main error-handling mail account, which is listed
            // under the Message_Error_MainHandling text.
            if (profiles[0] is OutgoingMailSettings)
            {
                known = true;
                foreach (EmailNotificationSettings ens in ProfilesCollection.EmailNotificationSettingsErrorOriginatorProfiles)
                {
                    use += ens.OutgoingMailSettings.Id.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + ens.Name) : "";
                }
                foreach (EmailNotificationSettings ens in ProfilesCollection.EmailNotificationSettingsErrorForwardProfiles)
                {
                    use += ens.OutgoingMailSettings.Id.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + ens.Name) : "";
                }
                foreach (EmailNotificationSettings ens in ProfilesCollection.EmailNotificationSettingsErrorOtherProfiles)
                {
                    use += ens.OutgoingMailSettings.Id.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + ens.Name) : "";
                }
                foreach (EmailNotificationSettings ens in ProfilesCollection.EmailNotificationSettingsImportedOriginatorProfiles)
                {
                    use += ens.OutgoingMailSettings.Id.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + ens.Name) : "";
                }
                foreach (EmailNotificationSettings ens in ProfilesCollection.EmailNotificationSettingsImportedForwardProfiles)
                {
                    use += ens.OutgoingMailSettings.Id.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + ens.Name) : "";
                }
                foreach (EmailNotificationSettings ens in ProfilesCollection.EmailNotificationSettingsImportedOtherProfiles)
                {
                    use += ens.OutgoingMailSettings.Id.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + ens.Name) : "";
                }
                use += Brateria.Enterprise.Core.Settings.CoreSettings.MainErrorHandlingSettings.OutgoingMailSettingsErrorId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + Resources.Message_Error_MainHandling) : "";
            }

            // OCR profiles can be referenced by PDF export profiles, by format, NLP and mail
            // header locators, and by recognition and barcode profiles. Each kind of referrer gets
            // its own prefix.
            if (profiles[0] is Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings)
            {
                known = true;
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings.PdfExportSettings pdfExportSettings in ProfilesCollection.PdfExportSettingsProfiles)
                {
                    use += pdfExportSettings.PdfExportTypeSettings.OcrSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[PdfExport]" + pdfExportSettings.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Extraction.Settings.Locators.FormatLocator fl in LocatorsCollection.FormatLocators)
                {
                    use += fl.OcrSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[Loc]" + fl.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Extraction.Settings.Locators.NlpLocator tl in LocatorsCollection.NlpLocators)
                {
                    use += tl.OcrSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[LocNlp]" + tl.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Extraction.Settings.Locators.MailHeaderLocator fl in LocatorsCollection.MailHeaderLocators)
                {
                    use += fl.OcrSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[LocMH]" + fl.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.RecognitionSettings os in ProfilesCollection.RecognitionSettingsProfiles)
                {
                    use += os.OcrSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[RecogProfile]" + os.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.BarcodeSettings bs in ProfilesCollection.BarcodeSettingsProfiles)
                {
                    use += bs.IncludedOcrSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[BCProfile]" + bs.Name) : "";
                }
            }

            // Barcode profiles search locators, OCR profiles and recognition profiles but leave
            // known false. Workflows whose activity settings id equals the profile's id are
            // therefore appended after these entries.
            if (profiles[0] is Brateria.Enterprise.Activities.Recognition.Settings.BarcodeSettings)
            {
                foreach (Brateria.Enterprise.Activities.Extraction.Settings.Locators.BarcodeLocator fl in LocatorsCollection.BarcodeLocators)
                {
                    use += fl.BarcodeSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[Loc]" + fl.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings os in ProfilesCollection.OcrSettingsProfiles)
                {
                    use += os.IncludedBarcodeSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[OcrProfile]" + os.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.RecognitionSettings rs in ProfilesCollection.RecognitionSettingsProfiles)
                {
                    use += rs.BarcodeSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[RecogProfile]" + rs.Name) : "";
                }
            }

            // ICR, OMR, zonal OCR and zonal barcode profiles are found through zone locator
            // fields. A locator is named once if any of its fields of the matching type refers to
            // the profile, however many fields do.
            if (profiles[0] is Brateria.Enterprise.Activities.Recognition.Settings.IcrSettings)
            {
                foreach (Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocator zl in LocatorsCollection.ZoneLocators)
                {
                    if (zl.Fields.Any(q => (q is Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorTextField) && (q as Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorTextField).IcrSettingsId.Equals(p.Id)))
                        use += ((use.Equals("") ? "" : " ; ") + "[Loc]" + zl.Name);
                }
            }

            if (profiles[0] is Brateria.Enterprise.Activities.Recognition.Settings.OmrSettings)
            {
                foreach (Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocator zl in LocatorsCollection.ZoneLocators)
                {
                    if (zl.Fields.Any(q => (q is Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorOmrField) && (q as Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorOmrField).OmrSettingsId.Equals(p.Id)))
                        use += ((use.Equals("") ? "" : " ; ") + "[Loc]" + zl.Name);
                }
            }

            if (profiles[0] is Brateria.Enterprise.Activities.Recognition.Settings.OcrZoneSettings)
            {
                foreach (Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocator zl in LocatorsCollection.ZoneLocators)
                {
                    // Zonal OCR settings can be referenced from both text fields and reg fields,
                    // so either one counts.
                    if (zl.Fields.Any(q => ((q is Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorTextField) && (q as Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorTextField).OcrZoneSettingsId.Equals(p.Id)) || ((q is Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorRegField) && ((q as Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorRegField).OcrZoneSettingsId.Equals(p.Id)))))
                        use += ((use.Equals("") ? "" : " ; ") + "[Loc]" + zl.Name);
                }
            }

            if (profiles[0] is Brateria.Enterprise.Activities.Recognition.Settings.BarcodeZoneSettings)
            {
                foreach (Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocator zl in LocatorsCollection.ZoneLocators)
                {
                    if (zl.Fields.Any(q => (q is Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorBarcodeField) && (q as Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocatorBarcodeField).BarcodeZoneSettingsId.Equals(p.Id)))
                        use += ((use.Equals("") ? "" : " ; ") + "[Loc]" + zl.Name);
                }
            }

            // Only the active type settings of each conversion profile are checked. The
            // null-conditional compared with == true treats a conversion without active type
            // settings as not using the profile.
            if (profiles[0] is Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupSettings)
            {
                known = true;

                foreach (Brateria.Enterprise.Activities.FileConverter.Settings.ConvertSettings convertSettings in ProfilesCollection.ConvertSettingsProfiles)
                {
                    use += convertSettings.GeneralSettings.ActiveTypeSettings?.ImageCleanupSettingsId.Equals(p.Id) == true ? ((use.Equals("") ? "" : " ; ") + convertSettings.Name) : "";
                }

                foreach (Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings rs in ProfilesCollection.OcrSettingsProfiles)
                {
                    use += rs.ImageCleanupSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + rs.Name) : "";
                }

                foreach (Brateria.Enterprise.Activities.Recognition.Settings.BarcodeSettings rs in ProfilesCollection.BarcodeSettingsProfiles)
                {
                    use += rs.ImageCleanupSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + rs.Name) : "";
                }
            }


            if (profiles[0] is Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupAdvancedSettings)
            {
                known = true;
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings rs in ProfilesCollection.OcrSettingsProfiles)
                {
                    use += rs.ImageCleanupAdvancedSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + rs.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.BarcodeSettings rs in ProfilesCollection.BarcodeSettingsProfiles)
                {
                    use += rs.ImageCleanupAdvancedSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + rs.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.IcrSettings rs in ProfilesCollection.IcrSettingsProfiles)
                {
                    use += rs.ImageCleanupAdvancedSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + rs.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.OmrSettings rs in ProfilesCollection.OmrSettingsProfiles)
                {
                    use += rs.ImageCleanupAdvancedSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + rs.Name) : "";
                }
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.RecognitionSettings rs in ProfilesCollection.RecognitionSettingsProfiles)
                {
                    use += rs.ImageCleanupAdvancedSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[RecogProfile]" + rs.Name) : "";
                }
            }

            if (profiles[0] is Brateria.Enterprise.Activities.ZoneRemoval.Settings.ZoneRemovalSettings)
            {
                foreach (Brateria.Enterprise.Activities.Recognition.Settings.RecognitionSettings rs in ProfilesCollection.RecognitionSettingsProfiles)
                {
                    use += rs.ZoneRemovalSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[RecogProfile]" + rs.Name) : "";
                }
            }

            if (profiles[0] is ExtInfoExportSettings)
            {
                foreach (Brateria.Enterprise.Activities.ZoneSelection.Settings.ZoneSelectionSettings xlsExportSettings in ProfilesCollection.ZoneSelectionSettingsProfiles)
                {
                    use += xlsExportSettings.XlsExportSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[ZoneSelection]" + xlsExportSettings.Name) : "";
                }
            }

            // A conversion profile counts only when its active type settings are of the matching
            // format, PDF here and TIF or JPEG below, and point to this id. A conversion currently
            // set to another format is not listed.
            if (profiles[0] is Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings.PdfExportSettings)
            {
                known = true;

                foreach (Brateria.Enterprise.Activities.FileConverter.Settings.ConvertSettings convertSettings in ProfilesCollection.ConvertSettingsProfiles)
                {
                    use += (convertSettings.GeneralSettings.ActiveTypeSettings is Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings.PdfSettings pdfSettings && pdfSettings.CompressionSettingsId.Equals(p.Id)) ? ((use.Equals("") ? "" : " ; ") + convertSettings.Name) : "";
                }

                foreach (Brateria.Enterprise.Activities.Recognition.Settings.RecognitionSettings rs in ProfilesCollection.RecognitionSettingsProfiles)
                {
                    use += rs.PdfExportSettingsId.Equals(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[RecogProfile]" + rs.Name) : "";
                }
            }

            if (profiles[0] is Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings.TifCompressionSettings)
            {
                known = true;

                foreach (Brateria.Enterprise.Activities.FileConverter.Settings.ConvertSettings convertSettings in ProfilesCollection.ConvertSettingsProfiles)
                {
                    use += (convertSettings.GeneralSettings.ActiveTypeSettings is Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings.TifSettings tifSettings && tifSettings.CompressionSettingsId.Equals(p.Id)) ? ((use.Equals("") ? "" : " ; ") + convertSettings.Name) : "";
                }
            }
            if (profiles[0] is Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings.JpegCompressionSettings)
            {
                known = true;

                foreach (Brateria.Enterprise.Activities.FileConverter.Settings.ConvertSettings convertSettings in ProfilesCollection.ConvertSettingsProfiles)
                {
                    use += (convertSettings.GeneralSettings.ActiveTypeSettings is Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings.JpegSettings jpegSettings && jpegSettings.CompressionSettingsId.Equals(p.Id)) ? ((use.Equals("") ? "" : " ; ") + convertSettings.Name) : "";
                }
            }

            // Lists other validation profiles that contain this id as a component, marked [SUB].
            // HasComponentId is called on every profile in the list, including the one being
            // described.
            if (profiles[0] is Brateria.Enterprise.Activities.Validation.Settings.ValidationSettings)
            {
                foreach (Brateria.Enterprise.Activities.Validation.Settings.ValidationSettings ecs in ProfilesCollection.ValidationSettingsProfiles)
                {
                    use += ecs.HasComponentId(p.Id) ? ((use.Equals("") ? "" : " ; ") + "[SUB]" + ecs.Name) : "";
                }
            }

            // StUF import profiles are used by accounts whose StufImportSettingsId equals the id.
            // This is the same field ReplaceProfile rewrites.
            if (profiles[0] is Brateria.Enterprise.Activities.Stuf.Settings.StufImportSettings)
            {
                known = true;
                foreach (BaseAccountSettings acs in Brateria.Enterprise.Core.Settings.CoreSettings.AccountList)
                {
                    use += (acs.StufImportSettingsId == p.Id) ? ((use.Equals("") ? "" : " ; ") + "[ACC]" + acs.Name) : "";
                }
            }

            // Covers types with no branch above, and adds to the types whose branch leaves known
            // false. Each workflow activity whose settings id is this profile's id adds the
            // workflow name, once per such activity.
            if (!known)
            {
                foreach (Workflow w in ProfilesCollection.WorkflowProfiles)
                    foreach (IActivityContainer act in w.Activities.Where(a => a.ActivitySettingsId.Equals(p.Id)))
                        use += (use.Equals("") ? "" : " ; ") + w.Name;
            }

            // The callback lets a row ask this node to announce Profiles, which rebuilds every row
            // and its usage text.
            prfs.Add(new ProfileViewModel(p, typeDesc, use, profiles, vmType, () => OnPropertyChanged("Profiles"), this));
        }
        prfs.ResumeNotifications();

        return prfs;
    }

    /// <summary>
    /// Points every reference to the selected profile's id at newId instead. This covers all
    /// profiles, flow profiles, locators, validation rules and account StUF import ids. Profiles is
    /// then announced so the usage strings are recomputed. The selected profile itself is kept.
    /// </summary>
    private void ReplaceProfile(Guid newId)
    {
        Guid oldId = SelectedItem.Id;
        // ToList takes a snapshot of the profiles before the ReplaceComponentId calls run.
        ProfilesCollection.AllProfiles.ToList().ForEach(p => p.ReplaceComponentId(oldId, newId));
        ProfilesCollection.AllFlowProfiles.ToList().ForEach(p => p.ReplaceComponentId(oldId, newId));
        LocatorsCollection.AllItems.ForEach(p => p.ReplaceComponentId(oldId, newId));
        ValidationRulesCollection.AllItems.ForEach(p => p.ReplaceComponentId(oldId, newId));
        foreach (BaseAccountSettings acs in Brateria.Enterprise.Core.Settings.CoreSettings.AccountList)
        {
            if (acs.StufImportSettingsId == oldId) acs.StufImportSettingsId = newId;
        }
        OnPropertyChanged("Profiles");
    }

    /// <summary>
    /// Rebuilds the menu from scratch for the current selection. Each item's enabled flag is
    /// computed at this moment, so the menu has to be composed again after the selection or the
    /// clipboard changes. Script rows (IScriptViewModel) can be edited or removed only in advanced
    /// mode, and copy and paste always need it.
    /// </summary>
    public override void ComposeContextMenu()
    {
        ContextMenuItems.Clear();
        ContextMenuItems.Add(new ContextMenuItem("EDIT", Resources.ContextMenu_Edit, RunContextCommand, SelectedItem != null && ((SelectedItem is not IScriptViewModel) || MainViewModels.MainSettings.IsAdvancedMode), @"/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
        ContextMenuItems.Add(new ContextMenuItem(true));
        // Remove is offered only for a non-default profile whose LinkedTo is empty. RemoveProfile
        // still checks CoreSettings.IsComponentInUse separately before deleting.
        ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, (SelectedItem != null && !_selectedItem.IsDefault && _selectedItem.LinkedTo.Length == 0) && ((SelectedItem is not IScriptViewModel) || MainViewModels.MainSettings.IsAdvancedMode), @"/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        ContextMenuItems.Add(new ContextMenuItem(true));

        // Copy and paste
        ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, (SelectedItem != null) && !SelectedItem.IsDefault && MainViewModels.MainSettings.IsAdvancedMode, @"/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
        // Paste is added only when the clipboard holds data of the selected profile's exact type,
        // and it is disabled outside advanced mode. Copy, just above, is enabled only for a
        // selected non-default profile in advanced mode.
        if (CanPasteProfile())
            ContextMenuItems.Add(new ContextMenuItem("PASTE", Resources.ContextMenu_Paste, RunContextCommand, CanPasteProfile() && MainViewModels.MainSettings.IsAdvancedMode, @"/Brateria.Enterprise.Designer;component/Images/a.paste.png"));

        ContextMenuItems.Add(new ContextMenuItem(true));
        // Replace-by is always added, but it is enabled only when the selected profile has links
        // and its backing list is not empty. Its sub-items name every other profile in the same
        // list, sorted by name, and each command ends with the target id so RunContext can parse
        // it back.
        ContextMenuItem item = new("REPLACEBY", Resources.ContextMenu_ReplaceBy, null, (SelectedItem != null && _selectedItem.LinkedTo.Length > 0 && _selectedItem.Profiles.Count > 0));
        if (SelectedItem != null && _selectedItem.LinkedTo.Length > 0 && _selectedItem.Profiles.Count > 0)
        {
            foreach (SettingsProfile p in SelectedItem.Profiles.OrderBy(p => p.Name))
            {
                // Comparing by reference keeps the selected profile out of its own replacement
                // choices.
                if (p != _selectedItem.SettingsProfile)
                {
                    item.SubItems.Add(new ContextMenuItem("REPLACEBY" + p.Id, p.Name, RunContextCommand, true));
                }
            }
        }
        ContextMenuItems.Add(item);
    }

    /// <summary>
    /// Dispatches menu commands without regard to case. The replace-by test sits outside the switch
    /// because its command carries a profile id: "REPLACEBY" followed by a GUID matches no case and
    /// is handled there.
    /// </summary>
    protected override void RunContext(string param)
    {
        switch (param.ToUpper())
        {
            case "COPY":
                CopyProfile();
                break;
            case "PASTE":
                PasteProfileWithDialog();
                break;
            case "REMOVE":
                RemoveProfile();
                break;
            case "EDIT":
                // Expects a selection; the menu enables this entry only when SelectedItem is not
                // null.
                SelectedItem.EditProfile();
                break;
        }

        if (param.StartsWith("REPLACEBY", StringComparison.OrdinalIgnoreCase))
        {
            // Upper-casing the text and stripping "REPLACEBY" leaves just the GUID. A GUID's text
            // is hex digits and hyphens, so it cannot contain that word, and Guid.Parse accepts
            // upper-case hex. Guid.Parse throws FormatException on text that is not a GUID.
            Guid id = Guid.Parse(param.ToUpper().Replace("REPLACEBY", ""));
            ReplaceProfile(id);
        }

    }
    /// <summary>
    /// Explicit values fix the number of each group. Name, Icon and Profiles switch on these
    /// members. ElasticFeeder has an icon but no Name or Profiles case, so it shows base.Name and
    /// an empty list.
    /// </summary>
    public enum ProfileGroups
    {
        Archiving = 0,
        Annotations = 1,
        Conversion = 2,
        Import = 3,
        Notifications = 4,
        Export = 5,
        ImageCleanup = 6,
        Compression = 7,
        Recognition = 8,
        Extraction = 9,
        Separation = 10,
        Merging = 11,
        Classification = 12,
        Removal = 13,
        Redaction = 14,
        Validation = 15,
        FileInsertion = 16,
        Packaging = 17,
        Sorting = 18,
        Scripting = 19,
        Routing = 20,
        ZoneRemoval = 21,
        Completion = 22,
        Condition = 23,
        DupRemoval = 24,
        Stuf = 25,
        Mip = 26,
        PdfTagging = 27,
        ElasticFeeder = 28,
        Agents = 29,
        Inventory = 30

    }
}
