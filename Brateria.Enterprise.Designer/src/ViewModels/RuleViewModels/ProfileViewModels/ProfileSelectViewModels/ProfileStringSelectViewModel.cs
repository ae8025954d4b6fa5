/*
 * Provides a tree item that lets a user pick one settings profile from a list, stores the pick as
 * a Guid on a parent settings object, and opens a modal dialog to edit a copy of the picked
 * profile. The parent object decides what is selected. Every read of SelectedProfile asks
 * GetProfileFromParent for the stored Id and resolves it against the profile list, and every
 * accepted write goes through LinkProfileToParent. Both mapping methods pick the parent property
 * by pairing the parent's runtime type with the runtime type of the first profile in the list, so
 * the list must hold at least one profile and all its entries are treated as one kind. After the
 * edit dialog closes, the list is re-announced to the view and the selection is reloaded from the
 * Id of the edited settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Activities.Agent.Settings;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Activities.Stuf.Settings;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels
{
    /// <summary>
    /// settingsProfiles and parentObject are the caller's own instances, stored by reference, so
    /// the Id properties written here on parentObject are seen by the caller, and changes the
    /// caller makes are seen here.
    /// </summary>
    public class ProfileStringSelectViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Created on the first read of EditProfileCommand and reused on every later read.
        /// </summary>
        private DelegateCommand _editProfileCommand;

        /// <summary>
        /// Profiles offered for selection. Element 0 decides which parent property the mapping
        /// methods use, so the list must not be empty when they run; an empty list makes the index
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        protected List<SettingsProfile> settingsProfiles;
        /// <summary>
        /// Last resolved selection. The SelectedProfile getter overwrites it on each read, and the
        /// setter compares incoming values against it.
        /// </summary>
        protected SettingsProfile selectedProfile;
        /// <summary>
        /// Settings object whose Id property records the chosen profile; its runtime type, together
        /// with the profile type, picks which property is used.
        /// </summary>
        protected internal object parentObject;
        /// <summary>
        /// Type of the editor view model built by EditProfile. It needs a public constructor taking
        /// the profile copy and this instance, and its instances must be castable to
        /// SettingsProfileViewModel.
        /// </summary>
        protected Type viewModelType;

        /// <summary>
        /// Stores the arguments as given, without validation, so the rules on the fields above
        /// first matter when SelectedProfile or ProfileName is read.
        /// </summary>
        public ProfileStringSelectViewModel(string name, List<SettingsProfile> settingsProfiles, SettingsProfile selectedProfile, Type viewModelType,
                                              object parentObject, TreeViewItemViewModel parent) : base(parent, false, name) {
            this.settingsProfiles = settingsProfiles;
            this.selectedProfile = selectedProfile;
            // Name also goes to the base constructor; EditProfile later passes it on to
            // SettingsDialogViewModel.
            Name = name;
            this.viewModelType = viewModelType;
            this.parentObject = parentObject;
        }

        /// <summary>
        /// Goes through the SelectedProfile getter, so the name reflects the Id currently stored on
        /// the parent, not a cached value.
        /// </summary>
        public string ProfileName {
            get {
                return SelectedProfile.Name;
            }
        }

        /// <summary>
        ///  Expose the SettingProfiles list to the view
        /// </summary>
        public List<SettingsProfile> SettingsProfiles {
            get {
                // ToList builds a new list on every read, so callers cannot add or remove entries
                // in the field through this property; the profile objects themselves are shared.
                return settingsProfiles.ToList();
            }
        }

        /// <summary>
        ///  The sellected profile (for comboBox)
        /// </summary>
        public SettingsProfile SelectedProfile {
            get {
                // Recomputes the selection on every read: gets the Id the parent holds now,
                // resolves it against a copy of the list, and caches the result in the field.
                // Reads therefore always follow the parent, even after its Id was changed
                // elsewhere.
                selectedProfile = ProfilesCollection.LoadSettings(GetProfileFromParent(), SettingsProfiles);
                return selectedProfile;
            }
            set {
                // Null is ignored, so a view that clears its selection never removes the link
                // stored on the parent.
                if (value == null)
                    return;

                // Skips the parent write and the notification when the value is not unequal to the
                // cached selection under the type's != operator. The cache holds the last getter
                // result, so handing back a profile just read does not rewrite the parent.
                if (!(selectedProfile != value))
                    return;

                selectedProfile = value;
                // The parent is updated before the notification, so a view that re-reads
                // SelectedProfile in response gets the new profile through GetProfileFromParent.
                LinkProfileToParent(value.Id);
                OnPropertyChanged("SelectedProfile");
            }
        }

        public DelegateCommand EditProfileCommand {
            get {
                if (_editProfileCommand == null) {
                    // The execute handler always opens the editor, and the can-execute handler
                    // returns true, so the command is never disabled.
                    _editProfileCommand = new DelegateCommand(
                        p => {
                            EditProfile(false);
                        },
                        p => {
                            return true;
                        }
                    );
                }
                // The same command instance is returned on every read, so bindings keep one
                // object.
                return _editProfileCommand;
            }
        }

        /// <summary>
        ///  Open the profile settings dialog to edit the selected profile
        /// </summary>
        protected void EditProfile(bool isProfileSelecting) {
            //Show message in message window
            MessageHandler.SendMessage(string.Format(Resources.Message_EditProfile, SelectedProfile.Name));

            //Get a copy of the settings to edit
            var profileToEdit = ProfilesCollection.LoadSettingsCopy(SelectedProfile.Id, SettingsProfiles);

            //Create SettingsViewModel
            var paramList = new List<Object> { profileToEdit, this };
            // Activator chooses the constructor matching (profile copy, this). If viewModelType
            // has no such constructor, CreateInstance throws; if the instance is not a
            // SettingsProfileViewModel, the cast throws.
            var viewModel = (SettingsProfileViewModel)Activator.CreateInstance(viewModelType, paramList.ToArray());

            //create and open the settings dialog
            var dialog = new SettingsDialog();
            // The dialog gets the field itself rather than the copy that SettingsProfiles returns,
            // so any changes it makes to the list land in the shared list used below.
            var dialogViewModel = new SettingsDialogViewModel(viewModel, null, Name, settingsProfiles);
            dialog.DataContext = dialogViewModel;
            // The handler detaches itself on close, so the subscription lasts only while this
            // dialog is open.
            dialog.PreviewClosed += Dialog_PreviewClosed;
            // Owner is the first entry of Application.Current.Windows; the cast to ContentControl
            // holds for any WPF Window, since Window derives from ContentControl.
            dialog.Owner = (ContentControl)Application.Current.Windows[0];
            // Caps the dialog at 80 percent of the primary screen; on a 1920 by 1080 screen that
            // is 1536 by 864 device-independent pixels.
            dialog.MaxWidth = SystemParameters.PrimaryScreenWidth * 0.8;
            dialog.MaxHeight = SystemParameters.PrimaryScreenHeight * 0.8;
            // ShowDialog blocks until the dialog closes, so the refresh steps below run only after
            // editing is finished.
            dialog.ShowDialog();

            //Update SettingsProfiles
            OnPropertyChanged("SettingsProfiles");

            //Update SelectedProfile
            selectedProfile = null;
            // Clearing the cache first makes the setter's inequality check pass even when the same
            // profile object comes back, so the Id is written to the parent again and the change
            // is raised. The Id comes from the dialog's settings object, which must implement
            // IGuidIdentified.
            SelectedProfile = ProfilesCollection.LoadSettings(((IGuidIdentified)dialogViewModel.SettingsVm.SettingsObject).Id, settingsProfiles);
        }

        /// <summary>
        /// Runs once per dialog: it unsubscribes so the closed dialog keeps no handler pointing
        /// back here, then returns activation to the first application window.
        /// </summary>
        private void Dialog_PreviewClosed(object sender, WindowPreviewClosedEventArgs e) {
            (sender as SettingsDialog).PreviewClosed -= Dialog_PreviewClosed;
            Application.Current.Windows[0].Activate();
        }

        /// <summary>
        ///  Set SettingsProfile-Id to the parent settingsObject
        /// </summary>
        protected virtual void LinkProfileToParent(Guid guid) {
            // Each block below is an independent check rather than an else branch. Every block
            // whose parent type and first-profile type both match writes the Id, and when none
            // match nothing is written, so the selection is not stored. Example: an OcrSettings
            // parent whose list starts with a BarcodeSettings writes only
            // IncludedBarcodeSettingsId.
            if ((parentObject is IExportSettings) && (settingsProfiles[0] is IAuthenticationSettings))
                ((IExportSettings)parentObject).AuthenticationSettingsId = guid;

            switch (parentObject) {
                // AgentSettings is checked separately from IExportSettings; a parent that
                // satisfied both checks would have the Id written twice, once through each path.
                case AgentSettings localParentObject when (settingsProfiles[0] is IAuthenticationSettings):
                    localParentObject.AuthenticationSettingsId = guid;
                    break;
            }

            if ((parentObject is EmailNotificationSettings) && (settingsProfiles[0] is OutgoingMailSettings))
                ((EmailNotificationSettings)parentObject).OutgoingMailSettingsId = guid;

            // Both mail checks test for the same OutgoingMailSettings profile type, so the parent
            // type alone chooses between OutgoingMailSettingsId and OutgoingMailSettingsErrorId.
            if ((parentObject is MainErrorHandlingSettings) && (settingsProfiles[0] is OutgoingMailSettings))
                ((MainErrorHandlingSettings)parentObject).OutgoingMailSettingsErrorId = guid;

            switch (parentObject) {
                // PdfSettings holds two profile links, and the first profile's type
                // (PdfExportSettings or CleanupSettings) chooses which one receives the Id.
                case PdfSettings localParentObject when (settingsProfiles[0] is PdfExportSettings):
                    localParentObject.PdfExportSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case PdfSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    localParentObject.ImageCleanupSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                // TifSettings and JpegSettings follow the same two-way pattern, with a compression
                // link and a cleanup link.
                case TifSettings localParentObject when (settingsProfiles[0] is TifCompressionSettings):
                    localParentObject.CompressionSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case TifSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    localParentObject.ImageCleanupSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case JpegSettings localParentObject when (settingsProfiles[0] is JpegCompressionSettings):
                    localParentObject.CompressionSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case JpegSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    localParentObject.ImageCleanupSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case PdfExportTypeSettings localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                // OcrSettings holds three links, chosen by a CleanupSettings,
                // CleanupAdvancedSettings or BarcodeSettings profile.
                case OcrSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    localParentObject.ImageCleanupSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case OcrSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case OcrSettings localParentObject when (settingsProfiles[0] is BarcodeSettings):
                    localParentObject.IncludedBarcodeSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                // BarcodeSettings has two cleanup links like OcrSettings, plus a link to an
                // OcrSettings profile stored in IncludedOcrSettingsId.
                case BarcodeSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    localParentObject.ImageCleanupSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case BarcodeSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case BarcodeSettings localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.IncludedOcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case RedactionSettings localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsProfileId = guid;
                    break;
            }

            switch (parentObject) {
                // The zone and page-removal parents from here to BlankPageRemoval each accept only
                // a CleanupAdvancedSettings profile and write ImageCleanupAdvancedSettingsId.
                case IcrSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case OmrSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case BarcodeZoneSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case OcrZoneSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case BlankPageRemoval localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case FormatLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case BarcodeLocator localParentObject when (settingsProfiles[0] is BarcodeSettings):
                    localParentObject.BarcodeSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case DatabaseLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case FunctionFileLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case ClassLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case ContentMatchLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                // One guard covers three parent types and casts them to FormatLocator. The cast
                // throws InvalidCastException for any of them not derived from FormatLocator; for
                // those that are, the FormatLocator block above has already written the same
                // property.
                case var _ when (((((parentObject is SelectionListLocator) || (parentObject is SelectionListModelLocator)) || (parentObject is OnnxClassifierLocator)) && (settingsProfiles[0] is OcrSettings))):
                    ((FormatLocator)parentObject).OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case NlpLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case PersonLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    localParentObject.OcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case ZoneLocator localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorOmrField localParentObject when (settingsProfiles[0] is OmrSettings):
                    localParentObject.OmrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorBarcodeField localParentObject when (settingsProfiles[0] is BarcodeZoneSettings):
                    localParentObject.BarcodeZoneSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorTextField localParentObject when (settingsProfiles[0] is OcrZoneSettings):
                    localParentObject.OcrZoneSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                // ZoneLocatorTextField links either an OcrZoneSettings or an IcrSettings profile,
                // chosen by the first profile's type.
                case ZoneLocatorTextField localParentObject when (settingsProfiles[0] is IcrSettings):
                    localParentObject.IcrSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorRegField localParentObject when (settingsProfiles[0] is OcrZoneSettings):
                    localParentObject.OcrZoneSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                // This case has no guard, so every RecognitionSettings parent enters it. The inner
                // checks pick one of five properties, and a profile of any other type leaves the
                // parent unchanged.
                case RecognitionSettings localParentObject:
                    if (settingsProfiles[0] is OcrSettings)
                        localParentObject.OcrSettingsId = guid;
                    if (settingsProfiles[0] is BarcodeSettings)
                        localParentObject.BarcodeSettingsId = guid;
                    if (settingsProfiles[0] is CleanupAdvancedSettings)
                        localParentObject.ImageCleanupAdvancedSettingsId = guid;
                    if (settingsProfiles[0] is PdfExportSettings)
                        localParentObject.PdfExportSettingsId = guid;
                    if (settingsProfiles[0] is ZoneRemovalSettings)
                        localParentObject.ZoneRemovalSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                case BaseAccountSettings localParentObject when (settingsProfiles[0] is StufImportSettings):
                    localParentObject.StufImportSettingsId = guid;
                    break;
            }

            switch (parentObject) {
                // An ExtInfoExportSettings profile is stored in XlsExportSettingsId on the zone
                // selection settings.
                case ZoneSelectionSettings localParentObject when (settingsProfiles[0] is ExtInfoExportSettings):
                    localParentObject.XlsExportSettingsId = guid;
                    break;
            }
        }

        /// <summary>
        ///  Get corresponding SettingProfileId from parent settigsObject
        /// </summary>
        protected virtual Guid GetProfileFromParent() {
            // Starts from Guid.Empty and lets each matching block overwrite it, so the last
            // matching block decides the result, and an unmatched pairing returns Guid.Empty. The
            // pairs mirror LinkProfileToParent, so an Id written there is read back from the same
            // property; a subclass overriding one method must override the other to keep that
            // pairing.
            var guid = Guid.Empty;

            if ((parentObject is IExportSettings) && (settingsProfiles[0] is IAuthenticationSettings))
                guid = ((IExportSettings)parentObject).AuthenticationSettingsId;

            switch (parentObject) {
                case AgentSettings localParentObject when (settingsProfiles[0] is IAuthenticationSettings):
                    guid = localParentObject.AuthenticationSettingsId;
                    break;
            }

            if ((parentObject is EmailNotificationSettings) && (settingsProfiles[0] is OutgoingMailSettings))
                guid = ((EmailNotificationSettings)parentObject).OutgoingMailSettingsId;

            if ((parentObject is MainErrorHandlingSettings) && (settingsProfiles[0] is OutgoingMailSettings))
                guid = ((MainErrorHandlingSettings)parentObject).OutgoingMailSettingsErrorId;

            switch (parentObject) {
                case PdfSettings localParentObject when (settingsProfiles[0] is PdfExportSettings):
                    guid = localParentObject.PdfExportSettingsId;
                    break;
            }

            switch (parentObject) {
                case PdfSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    guid = localParentObject.ImageCleanupSettingsId;
                    break;
            }

            switch (parentObject) {
                case TifSettings localParentObject when (settingsProfiles[0] is TifCompressionSettings):
                    guid = localParentObject.CompressionSettingsId;
                    break;
            }

            switch (parentObject) {
                case TifSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    guid = localParentObject.ImageCleanupSettingsId;
                    break;
            }

            switch (parentObject) {
                case JpegSettings localParentObject when (settingsProfiles[0] is JpegCompressionSettings):
                    guid = localParentObject.CompressionSettingsId;
                    break;
            }

            switch (parentObject) {
                case JpegSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    guid = localParentObject.ImageCleanupSettingsId;
                    break;
            }

            switch (parentObject) {
                case PdfExportTypeSettings localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case OcrSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    guid = localParentObject.ImageCleanupSettingsId;
                    break;
            }

            switch (parentObject) {
                case OcrSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    break;
            }

            switch (parentObject) {
                case OcrSettings localParentObject when (settingsProfiles[0] is BarcodeSettings):
                    guid = localParentObject.IncludedBarcodeSettingsId;
                    break;
            }

            switch (parentObject) {
                case BarcodeSettings localParentObject when (settingsProfiles[0] is CleanupSettings):
                    guid = localParentObject.ImageCleanupSettingsId;
                    break;
            }

            switch (parentObject) {
                case BarcodeSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    break;
            }

            switch (parentObject) {
                case BarcodeSettings localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.IncludedOcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case RedactionSettings localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsProfileId;
                    break;
            }

            switch (parentObject) {
                case IcrSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    break;
            }

            switch (parentObject) {
                case OmrSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    break;
            }

            switch (parentObject) {
                case BarcodeZoneSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    break;
            }

            switch (parentObject) {
                case OcrZoneSettings localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    break;
            }

            switch (parentObject) {
                case BlankPageRemoval localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    break;
            }

            switch (parentObject) {
                case FormatLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case BarcodeLocator localParentObject when (settingsProfiles[0] is BarcodeSettings):
                    guid = localParentObject.BarcodeSettingsId;
                    break;
            }

            switch (parentObject) {
                case DatabaseLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case FunctionFileLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case ClassLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case ContentMatchLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case var _ when (((((parentObject is SelectionListLocator) || (parentObject is SelectionListModelLocator)) || (parentObject is OnnxClassifierLocator)) && (settingsProfiles[0] is OcrSettings))):
                    // Same combined guard and FormatLocator cast as on the write side, with the
                    // same need for the three types to derive from FormatLocator.
                    guid = ((FormatLocator)parentObject).OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case NlpLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case PersonLocator localParentObject when (settingsProfiles[0] is OcrSettings):
                    guid = localParentObject.OcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorOmrField localParentObject when (settingsProfiles[0] is OmrSettings):
                    guid = localParentObject.OmrSettingsId;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorTextField localParentObject when (settingsProfiles[0] is OcrZoneSettings):
                    guid = localParentObject.OcrZoneSettingsId;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorTextField localParentObject when (settingsProfiles[0] is IcrSettings):
                    guid = localParentObject.IcrSettingsId;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorBarcodeField localParentObject when (settingsProfiles[0] is BarcodeZoneSettings):
                    guid = localParentObject.BarcodeZoneSettingsId;
                    break;
            }

            switch (parentObject) {
                // Here the ZoneLocator check follows the barcode and text field checks, while
                // LinkProfileToParent tests it before them. Because later matches overwrite
                // earlier ones, this order only matters for a parent that matches more than one
                // block.
                case ZoneLocator localParentObject when (settingsProfiles[0] is CleanupAdvancedSettings):
                    guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    break;
            }

            switch (parentObject) {
                case ZoneLocatorRegField localParentObject when (settingsProfiles[0] is OcrZoneSettings):
                    guid = localParentObject.OcrZoneSettingsId;
                    break;
            }

            switch (parentObject) {
                // As on the write side, every RecognitionSettings parent enters, and the profile
                // type picks which of the five Ids is returned.
                case RecognitionSettings localParentObject:
                    if (settingsProfiles[0] is OcrSettings)
                        guid = localParentObject.OcrSettingsId;
                    if (settingsProfiles[0] is BarcodeSettings)
                        guid = localParentObject.BarcodeSettingsId;
                    if (settingsProfiles[0] is CleanupAdvancedSettings)
                        guid = localParentObject.ImageCleanupAdvancedSettingsId;
                    if (settingsProfiles[0] is PdfExportSettings)
                        guid = localParentObject.PdfExportSettingsId;
                    if (settingsProfiles[0] is ZoneRemovalSettings)
                        guid = localParentObject.ZoneRemovalSettingsId;
                    break;
            }

            switch (parentObject) {
                case BaseAccountSettings localParentObject when (settingsProfiles[0] is StufImportSettings):
                    guid = localParentObject.StufImportSettingsId;
                    break;
            }

            switch (parentObject) {
                // Unlike the other checks, this one indexes the SettingsProfiles property, which
                // copies the list first; element 0 is the same object either way.
                case ZoneSelectionSettings localParentObject when (SettingsProfiles[0] is ExtInfoExportSettings):
                    guid = localParentObject.XlsExportSettingsId;
                    break;
            }

            // Guid.Empty here means either no block matched or the matched property holds
            // Guid.Empty. The SelectedProfile getter passes the result straight to
            // ProfilesCollection.LoadSettings.
            return guid;
        }
    }
}
