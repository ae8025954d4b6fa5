/*
 * Exposes a BaseContentSettings profile to the import settings view. Most properties read and
 * write straight through to the profile and raise change notifications, while the format lists are
 * rebuilt on each read. Supported file formats appear as two name-sorted lists, the chosen ones
 * and the remaining enum values, and the add and remove commands move entries between them by
 * index. Ignored file formats are regex patterns that are parsed before they are stored. Extension
 * replacements live in an observable collection that is filled once from the profile and then
 * mirrored back into it by a collection-change handler.
 */
using System;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System.Windows;
using System.Linq;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using GlobalStrings = Brateria.Enterprise.Common.Global;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Common.Interfaces;

using Resources = Brateria.Enterprise.Designer.Properties.Resources;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImportViewModels;

    /// <summary>
    /// Settings casts SelectedProfile on every access, so the profile passed in must be a
    /// BaseContentSettings or each access throws InvalidCastException.
    /// </summary>
    public class BaseImportSettingsViewModel : SettingsProfileViewModel
    {
        private ExtensionReplacement _selectedExtensionReplacement;
        private RadObservableCollection<ExtensionReplacement> _extensionReplacements;
        /// <summary>
        /// Index into the sorted SelectedFileFormats copy, not into the profile's own list; -1
        /// means nothing is selected.
        /// </summary>
        private int _selectedFileFormatAddedIndex;
        /// <summary>
        /// Index into SupportedFileFormatsList, which is rebuilt and re-sorted on every read.
        /// </summary>
        private int _selectedFileFormatNotAddedIndex;
        private string _selectedIgnoredFileFormat;
        private string _newIgnoredFileFormat;
        private DelegateCommand _addSupportedFileCommand;
        private DelegateCommand _removeSupportedFileCommand;
        private DelegateCommand _addIgnoredFileFormatCommand;
        private DelegateCommand _removeIgnoredFileFormatCommand;
        private DelegateCommand _addExtensionReplacementCommand;
        private DelegateCommand _removeExtensionReplacementCommand;

        public BaseImportSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
            // Reading ExtensionReplacements here first creates the collection and fills it from
            // the profile, so the handler is attached only after the initial items are in and sees
            // only later edits.
            ExtensionReplacements.CollectionChanged += ExtensionReplacements_CollectionChanged;
        }

        #region public properties

        public BaseContentSettings Settings
        {
            get { return (BaseContentSettings)SelectedProfile; }
            set { 
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Keeps Settings.ExtensionReplacements in step with the bound collection. Only Add, Remove
        /// and Reset are accepted; any other action, such as Move or Replace, throws.
        /// </summary>
        private void ExtensionReplacements_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Only NewItems[0] is mirrored. Its position in the view collection is looked
                    // up, any existing copy is removed from the profile list, and it is inserted
                    // at that same index. For example, adding to a two-item collection gives
                    // newIndex 2, so the item is appended at the end of the profile list.
                    int newIndex = ExtensionReplacements.IndexOf(e.NewItems[0] as ExtensionReplacement);
                    Settings.ExtensionReplacements.Remove(e.NewItems[0] as ExtensionReplacement);
                    Settings.ExtensionReplacements.Insert(newIndex, e.NewItems[0] as ExtensionReplacement);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Settings.ExtensionReplacements.Remove(e.OldItems[0] as ExtensionReplacement);
                    break;
                // A reset leaves the profile list untouched.
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception("Unhandled ExtensionReplacements observablecollection action: " + e.Action);
            }
        }

        public ExtensionReplacement SelectedExtensionReplacement
        {
            get { return _selectedExtensionReplacement; }
            set
            {
                _selectedExtensionReplacement = value;
                OnPropertyChanged("SelectedExtensionReplacement");
                RemoveExtensionReplacementCommand.InvalidateCanExecute();
            }
        }

        public RadObservableCollection<ExtensionReplacement> ExtensionReplacements
        {
            get
            {
                // Created on first read and filled from the profile with notifications suspended,
                // so the fill does not raise a change event for each item.
                if (_extensionReplacements == null)
                {
                    _extensionReplacements = new RadObservableCollection<ExtensionReplacement>();
                    _extensionReplacements.SuspendNotifications();
                    foreach (ExtensionReplacement extensionReplacement in Settings.ExtensionReplacements)
                    {
                        // This goes through the property rather than the field; the field is
                        // already set, so the property returns the same instance.
                        ExtensionReplacements.Add(extensionReplacement);    
                    }
                    _extensionReplacements.ResumeNotifications();
                }
                return _extensionReplacements;
            }
        }

        /// <summary>
        /// Each read returns a new name-sorted copy, so indexes taken from it do not match
        /// positions in the profile's list.
        /// </summary>
        public List<SupportedFileFormats> SelectedFileFormats =>
            [..Settings.SelectedFileFormats.OrderBy(p => p.ToString())];

        public int SelectedFileFormatAddedIndex
        {
            get => _selectedFileFormatAddedIndex;
            set
            {
                _selectedFileFormatAddedIndex = value;
                OnPropertyChanged("SelectedFileFormatAddedIndex");
                // Re-checks the remove command's CanExecute against the new selection.
                RemoveSupportedFileCommand.InvalidateCanExecute();
            }
        }

        public int SelectedFileFormatNotAddedIndex
        {
            get => _selectedFileFormatNotAddedIndex;
            set
            {
                _selectedFileFormatNotAddedIndex = value;
                OnPropertyChanged("SelectedFileFormatNotAddedIndex");
                AddSupportedFileCommand.InvalidateCanExecute();
            }
        }

        public UnsupportedContentLogics UnsupportedContentLogic
        {
            get { return Settings.UnsupportedContentLogic; }
            set
            {
                Settings.UnsupportedContentLogic = value;
                OnPropertyChanged("UnsupportedContentLogic");
                // Both format lists are announced again so that bound views re-read them after the
                // logic changes.
                OnPropertyChanged("SelectedFileFormats");
                OnPropertyChanged("SupportedFileFormatsList");
            }
        }

        public bool ImportOriginals
        {
            get { return Settings.ImportOriginals; }
            set
            {
                Settings.ImportOriginals = value;
                OnPropertyChanged("ImportOriginals");
            }
        }

        public MailImportHandling MailImportHandling
        {
            get { return Settings.MailImportHandling; }
            set
            {
                Settings.MailImportHandling = value;
                OnPropertyChanged("MailImportHandling");
                // MailVisibilty is derived from this value, so its notification is raised as well.
                OnPropertyChanged("MailVisibilty");
            }
        }

        public UserFileNameContentTypes UserFileNameContentType
        {
            get { return Settings.UserFileNameContentType; }
            set
            {
                Settings.UserFileNameContentType = value;
                OnPropertyChanged("UserFileNameContentType");
            }
        }

        public ZipFileHandling ZipFileHandling
        {
            get { return Settings.ZipFileHandling; }
            set
            {
                Settings.ZipFileHandling = value;
                OnPropertyChanged("ZipFileHandling");
                // The password field's visibility depends on the zip mode, so it is re-announced.
                OnPropertyChanged("ZipFilePassWordVisibility");
            }
        }

        public Visibility ZipFilePassWordVisibility
        {
            get
            {
                // Only the two recursive modes show the password field; every other mode collapses
                // it.
                if (Settings.ZipFileHandling == ZipFileHandling.NotCombinedRecursive ||
                    Settings.ZipFileHandling == ZipFileHandling.Recursive)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public string SelectedIgnoredFileFormat
        {
            get { return _selectedIgnoredFileFormat; }
            set { _selectedIgnoredFileFormat = value;
                // Selecting a pattern copies it into the input text, where it can be edited, or
                // removed by RemoveIgnoredFileFormat.
                NewIgnoredFileFormat = value;
                OnPropertyChanged("SelectedIgnoredFileFormat");
                RemoveIgnoredFileFormatCommand.InvalidateCanExecute(); }
        }

        public string NewIgnoredFileFormat
        {
            get { return _newIgnoredFileFormat; }
            set { _newIgnoredFileFormat = value; OnPropertyChanged("NewIgnoredFileFormat"); }
        }

        public List<string> IgnoredFileFormats
        {
            get
            {
                // Returns the profile's own List instance. A plain List raises no change events,
                // so the view sees edits only when this property is notified.
                return Settings.IgnoredFileFormats;
            }

            set
            {
                Settings.IgnoredFileFormats = value;
                OnPropertyChanged("IgnoredFileFormats");
            }
        }

        public Visibility MailVisibilty
        {
            get
            {
                // Visible for every mode except NoExtraction.
                if (MailImportHandling != MailImportHandling.NoExtraction)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        #endregion

        #region List properties

        public List<SupportedFileFormats> SupportedFileFormatsList
        {
            get
            {
                // The exclusion list holds Other three times; Except treats its argument as a set,
                // so the net effect is that Other is never offered.
                List<SupportedFileFormats> list = [..new List<SupportedFileFormats>
                    {
                        SupportedFileFormats.Other,
                        SupportedFileFormats.Other,
                        SupportedFileFormats.Other
                    }];
                IEnumerable<SupportedFileFormats> allTypes = Enum.GetValues(typeof(SupportedFileFormats)).Cast<SupportedFileFormats>();
                // All enum values except those already chosen and Other, distinct and sorted by
                // name. A format added to the profile disappears from here and appears in
                // SelectedFileFormats.
                return [..allTypes.Except(SelectedFileFormats).Except(list).OrderBy(p => p.ToString())];
            }
        }

        /// <summary>
        /// Offers only the values whose key, lower-cased, is ignoreall, importall or throwerror;
        /// any other value of the enum is kept out of the choice list.
        /// </summary>
        public IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> UnsupportedContentLogicsList => EnumHelper.GetAllValuesAndDescriptions<UnsupportedContentLogics>().Where(p => p.Key.ToLower().Equals("ignoreall") || p.Key.ToLower().Equals("importall") || p.Key.ToLower().Equals("throwerror"));

        public IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> ZipFileHandlingList => EnumHelper.GetAllValuesAndDescriptions<ZipFileHandling>();

        public IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> MailImportHandlingList => EnumHelper.GetAllValuesAndDescriptions<MailImportHandling>();

        public IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> UserFileNameContentTypesList => EnumHelper.GetAllValuesAndDescriptions<UserFileNameContentTypes>();

        #endregion

        #region Commands

        #region AddSupportedFileCommand

        /// <summary>
        /// Each command is created on first read and cached. Its CanExecute is re-checked when the
        /// matching selection setter calls InvalidateCanExecute.
        /// </summary>
        public DelegateCommand AddSupportedFileCommand
        {
            get
            {
                return _addSupportedFileCommand ??
                       (_addSupportedFileCommand =
                           new DelegateCommand(p => AddSupportedFileFormat(), p => SupportedFileFormatsList.Count > 0));
            }
        }

        #endregion

        #region RemoveSupportedFileCommand

        public DelegateCommand RemoveSupportedFileCommand
        {
            get
            {
                return _removeSupportedFileCommand ??
                       (_removeSupportedFileCommand =
                           new DelegateCommand(p => RemoveSupportedFileFormat(),
                               p => SelectedFileFormats.Count > 0));
            }
        }

        #endregion

        #region AddIgnoredFileFormat

        public DelegateCommand AddIgnoredFileFormatCommand
        {
            get
            {
                return _addIgnoredFileFormatCommand ??
                       (_addIgnoredFileFormatCommand =
                           new DelegateCommand(p => AddIgnoredFileFormat(),
                               p => true));
            }
        }

        #endregion

        #region RemoveIgnoredFileFormat

        public DelegateCommand RemoveIgnoredFileFormatCommand
        {
            get
            {
                return _removeIgnoredFileFormatCommand ??
                       (_removeIgnoredFileFormatCommand =
                           new DelegateCommand(p => RemoveIgnoredFileFormat(),
                               p => !string.IsNullOrEmpty(SelectedIgnoredFileFormat)));
            }
        }

        #endregion

        #region AddExtensionReplacement

        public DelegateCommand AddExtensionReplacementCommand
        {
            get
            {
                return _addExtensionReplacementCommand ??
                       (_addExtensionReplacementCommand =
                           new DelegateCommand(p => AddExtensionReplacement(),
                               p => true));
            }
        }

        #endregion

        #region RemoveExtensionReplacement

        public DelegateCommand RemoveExtensionReplacementCommand
        {
            get
            {
                return _removeExtensionReplacementCommand ??
                       (_removeExtensionReplacementCommand =
                           new DelegateCommand(p => RemoveExtensionReplacement(),
                               p => SelectedExtensionReplacement != null));
            }
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Adds the format at SelectedFileFormatNotAddedIndex, taken from a freshly built
        /// SupportedFileFormatsList, so that index must be valid for the current list. It then
        /// tells the view that both lists changed.
        /// </summary>
        private void AddSupportedFileFormat()
        {
            Settings.SelectedFileFormats.Add(SupportedFileFormatsList[SelectedFileFormatNotAddedIndex]);
            OnPropertyChanged("SelectedFileFormats");
            OnPropertyChanged("SupportedFileFormatsList");
            // The selection moves to the first remaining format, or to -1 once every format is
            // chosen. The index setter then re-checks the add command.
            if (SupportedFileFormatsList.Count > 0)
                SelectedFileFormatNotAddedIndex = 0;
            else
                SelectedFileFormatNotAddedIndex = -1;
        }

        private void RemoveSupportedFileFormat()
        {
            // Does nothing when no format is chosen or when the index is -1.
            if (Settings.SelectedFileFormats.Count > 0 && SelectedFileFormatAddedIndex > -1)
            {
                // The index refers to the sorted copy, so the item is looked up there and then
                // removed from the profile list by value.
                Settings.SelectedFileFormats.Remove(SelectedFileFormats[SelectedFileFormatAddedIndex]);
                OnPropertyChanged("SelectedFileFormats");
                OnPropertyChanged("SupportedFileFormatsList");
                if (SelectedFileFormats.Count > 0)
                    SelectedFileFormatAddedIndex = 0;
                else
                    SelectedFileFormatAddedIndex = -1;
            }
        }

        /// <summary>
        /// Parses NewIgnoredFileFormat as a regular expression and appends it to the profile's
        /// ignored list. Blank input, or an exact case-sensitive duplicate, only clears the input.
        /// </summary>
        private void AddIgnoredFileFormat()
        {
            string newFileFormatUnparsed = NewIgnoredFileFormat;
            List<string> fileFormats = Settings.IgnoredFileFormats;
            // Null entries are dropped first because the Exists lambda calls Equals on every
            // entry.
            fileFormats.RemoveAll(p => p is null);
            if (!string.IsNullOrWhiteSpace(newFileFormatUnparsed) && !fileFormats.Exists(p => p.Equals(newFileFormatUnparsed)))
            { 
                try
                {
                    // Matching against an empty string only serves to parse the pattern. An
                    // invalid pattern throws ArgumentException, which is shown as a popup, and the
                    // list stays unchanged. The timeout is GlobalStrings.RegexTimeout taken as
                    // milliseconds.
                    System.Text.RegularExpressions.Regex.Match("", newFileFormatUnparsed, RegexOptions.None, TimeSpan.FromMilliseconds((long)GlobalStrings.RegexTimeout));

                    // Assigning null and then the same list raises two notifications with
                    // different values, so bound views rebuild their items even though the list
                    // instance never changes.
                    IgnoredFileFormats = null;
                    fileFormats.Add(newFileFormatUnparsed);
                    IgnoredFileFormats = fileFormats;
                    NewIgnoredFileFormat = "";

                    MessageHandler.SendMessage(Resources.Message_Content_IgnoredFileFormat);
                }
                catch (ArgumentException ex)
                {
                    MessageHandler.SendPopupError(Resources.Message_FileFormats_Title,
                        string.Format(Resources.Message_Error_IgnoredFileFormat, ex.Message));
                }
            }

            else
            {
                // Blank or duplicate input is cleared without any message.
                NewIgnoredFileFormat = "";
            }
        }

        /// <summary>
        /// Removes the selected pattern, drops null entries, and also removes the current input
        /// text, which the selection setter normally set to the same pattern. It then reassigns the
        /// list through null so the view refreshes.
        /// </summary>
        private void RemoveIgnoredFileFormat()
        {
            Settings.IgnoredFileFormats.Remove(SelectedIgnoredFileFormat);
            List<string> fileFormats = Settings.IgnoredFileFormats;
            // cleanup for possible null entries on serialization
            fileFormats.RemoveAll(p => p is null);
            IgnoredFileFormats = null;
            fileFormats.Remove(NewIgnoredFileFormat);
            IgnoredFileFormats = fileFormats;
        }

        protected void AddExtensionReplacement()
        {
            // The new blank entry reaches the profile list through the collection-change handler.
            ExtensionReplacements.Add(new ExtensionReplacement());
        }

        private void RemoveExtensionReplacement()
        {
            // The collection-change handler removes the same item from the profile list.
            ExtensionReplacements.Remove(SelectedExtensionReplacement);
        }
        
        /// <summary>
        /// Write-only. The input is split on ";;" with empty pieces dropped, so "a;;b;;" gives a
        /// and b, and these replace all stored zip passwords. No property notification is raised;
        /// the profile is marked dirty directly.
        /// </summary>
        public string Password
        {
            set
            {
                string[] passwords = value.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries);
                Settings.ZipFilePassWords.Clear();
                foreach (string password in passwords)
                {
                    Settings.ZipFilePassWords.Add(password);
                }
                Settings.IsDirty = true;
            }
        }

        #endregion
        
        public bool BodyWithMessageHeader
        {
            get { return Settings.BodyWithMessageHeader; }
            set
            {
                Settings.BodyWithMessageHeader = value;
                OnPropertyChanged("BodyWithMessageHeader");
            }
        }

        #region Txt mails

        /// <summary>
        /// Backed by ImportContentStructure on the profile, which has a different name from this
        /// property.
        /// </summary>
        public MailImportContentStructures MailImportContentStructure
        {
            get
            {
                return Settings.ImportContentStructure;
            }
            set
            {
                Settings.ImportContentStructure = value;
                OnPropertyChanged("MailImportContentStructure");
            }
        }

        #endregion

        #region Msg mails

        public MessageSaveFormats MessageSaveFormat
        {
            get
            {
                return Settings.MessageSaveFormat;
            }
            set
            {
                Settings.MessageSaveFormat = value;
                OnPropertyChanged("MessageSaveFormat");
            }
        }

        public MailAttachmentTypes ImportAttachmentType
        {
            get
            {
                return Settings.ImportAttachmentType;
            }
            set
            {
                Settings.ImportAttachmentType = value;
                OnPropertyChanged("ImportAttachmentType");
            }
        }

        public EmbeddedMessageHandling EmbeddedMessageHandling
        {
            get { return Settings.EmbeddedMessageHandling; }
            set
            {
                Settings.EmbeddedMessageHandling = value;
                OnPropertyChanged("EmbeddedMessageHandling");
            }
        }

        public EmbeddedFileHandling EmbeddedFileHandling
        {
            get { return Settings.EmbeddedFileHandling; }
            set
            {
                Settings.EmbeddedFileHandling = value;
                OnPropertyChanged("EmbeddedFileHandling");
            }
        }

        public bool ImportMessageFile
        {
            get { return Settings.ImportMessageFile; }
            set
            {
                Settings.ImportMessageFile = value;
                OnPropertyChanged("ImportMessageFile");
            }
        }

        #endregion

        #region List properties

        public IEnumerable<KeyValuePair<string, string>> MailImportContentStructures =>
            EnumHelper.GetAllValuesAndDescriptions<MailImportContentStructures>();

        public IEnumerable<KeyValuePair<string, string>> MessageSaveFormats =>
            EnumHelper.GetAllValuesAndDescriptions<MessageSaveFormats>();

        public IEnumerable<KeyValuePair<string, string>> AttachmentTypesList =>
            EnumHelper.GetAllValuesAndDescriptions<MailAttachmentTypes>();

        public IEnumerable<KeyValuePair<string, string>> EmbeddedMessageHandlingList =>
            EnumHelper.GetAllValuesAndDescriptions<EmbeddedMessageHandling>();

        public IEnumerable<KeyValuePair<string, string>> EmbeddedFileHandlingList =>
            EnumHelper.GetAllValuesAndDescriptions<EmbeddedFileHandling>();
        
        #endregion
    }
