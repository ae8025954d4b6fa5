/*
 * Edits an export settings profile for a capture system that is reached through the shared
 * StaticExporters.ExporterKC. The profile has an authentication choice, three field-mapping
 * sub-view models, and four cascading option lists: batch classes, then the document and folder
 * classes under the chosen batch class, then the form types under the chosen document class.
 * Initialize calls ConnectToKc, which checks the registry, initializes the static exporter on a
 * background task, logs in, and then calls LoadCollections to fill the lists from the exporter's
 * cached classes. Property setters write straight into Settings and reset the levels below them.
 * Getters fall back to the saved values when the exporter has no cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.ExportKc.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Microsoft.Win32;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Activities.ExportKc.Exceptions;
using Brateria.Enterprise.Designer.Helper_Classes;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.KcViewModels
{
    /// <summary>
    /// Holds no values of its own beyond the sub-view models and the option lists. Every bound
    /// value is read from or written to the ExportSettings returned by Settings.
    /// </summary>
    public class KcSettingsViewModel : SettingsProfileViewModel
    {
        #region Private Properties

        /// <summary>
        /// Authentication selector. It is built once in the constructor and never replaced.
        /// </summary>
        private readonly ProfileStringSelectViewModel _authenticationVM;
        /// <summary>
        /// Field-mapping view models for the batch, document and folder levels. Each starts bound
        /// to the class saved in Settings and is retargeted by the matching class setter and by
        /// LoadCollections.
        /// </summary>
        private KcFieldMappingsViewModel _batchFieldMappingsVM;
        private KcFieldMappingsViewModel _documentFieldMappingsVM;
        private KcFieldMappingsViewModel _folderFieldMappingsVM;

        /// <summary>
        /// Option lists behind the combo boxes. They are created lazily by their properties, so
        /// reading them never yields null.
        /// </summary>
        private RadObservableCollection<CeContentType> _batchClasses;
        private RadObservableCollection<CeContentType> _formTypes;
        private RadObservableCollection<CeContentType> _documentClasses;
        private RadObservableCollection<CeContentType> _folderClasses;

        #endregion
        #region Constructor

        /// <summary>
        /// Builds the authentication selector and the three mapping view models from the saved
        /// profile. It fills the option lists only when the shared exporter already holds a cache.
        /// </summary>
        public KcSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        {
            // Offers the KC authentication profiles and binds the selection to
            // Settings.AuthenticationSettings.
            _authenticationVM = new ProfileStringSelectViewModel(
                Brateria.Enterprise.Designer.Properties.Resources.KcAuthenticationView_Authentication_Title,
                ProfilesCollection.KcAuthenticationProfiles, Settings.AuthenticationSettings,
                typeof (KcAuthenticationViewModel), Settings, this);

            // The "as" cast yields null when the saved class is null or not a CeContentType. In
            // that case the mapping view model starts without a base type.
            _batchFieldMappingsVM = new KcFieldMappingsViewModel(Settings.BatchClass as CeContentType, this,
                Brateria.Enterprise.Designer.Properties.Resources.KcFieldMapping_BatchFields);
            _documentFieldMappingsVM = new KcFieldMappingsViewModel(Settings.DocumentClass as CeContentType, this,
                Brateria.Enterprise.Designer.Properties.Resources.KcFieldMapping_DocumentFields);
            _folderFieldMappingsVM = new KcFieldMappingsViewModel(Settings.FolderClass as CeContentType, this,
                Brateria.Enterprise.Designer.Properties.Resources.KcFieldMapping_FolderFields);

            // Lists load here only when an earlier connection has already filled the shared
            // exporter cache. Otherwise they stay empty until Initialize connects and calls
            // LoadCollections.
            if (StaticExporters.ExporterKC != null && StaticExporters.ExporterKC.BatchClassesCached != null)
            {
                LoadCollections();
            }
        }

        /// <summary>
        /// Refreshes the option lists using the same guard as the constructor, so nothing happens
        /// while the exporter or its batch-class cache is missing.
        /// </summary>
        protected override void UpdateSubElements()
        {
            if (StaticExporters.ExporterKC != null && StaticExporters.ExporterKC.BatchClassesCached != null)
            {
                LoadCollections();
            }
        }

        #endregion

        #region Structure

        /// <summary>
        /// Is null if the profile is not ExportSettings. Almost every member dereferences it, so
        /// the selected profile is expected to be ExportSettings.
        /// </summary>
        public ExportSettings Settings => SelectedProfile as ExportSettings;

        #endregion

        #region Load Content based on selection

        /// <summary>
        /// Rebuilds the four lists from the exporter cache. The order is fixed: batch classes come
        /// first because the document and folder lists are filtered by the saved batch class name,
        /// and form types are filtered by the saved document class name. It then prunes field links
        /// that no longer exist and notifies the view. Any exception is caught and shown as two
        /// popups.
        /// </summary>
        private void LoadCollections()
        {
            try
            {
                // Callers test this too. Here a missing cache shows a connection error and leaves
                // the lists untouched.
                if (StaticExporters.ExporterKC.BatchClassesCached == null)
                {
                    MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_KofaxConnection_Title, Brateria.Enterprise.Designer.Properties.Resources.Message_Error_ConnectKofax);
                    return;
                }

                // Suspends change notifications while each list is cleared and refilled, so the
                // view refreshes each list once at resume instead of once per item.
                BatchClasses.SuspendNotifications();
                FormTypes.SuspendNotifications();
                DocumentClasses.SuspendNotifications();
                FolderClasses.SuspendNotifications();

                // Finds the saved batch class in the cache by name, ignoring case through ToLower.
                // For example, a saved "Invoices" matches a cached "INVOICES".
                if (Settings.BatchClass != null && !String.IsNullOrEmpty(Settings.BatchClass.Name))
                {
                    var bcLoaded = StaticExporters.ExporterKC.BatchClassesCached.FirstOrDefault(p => p.Name.ToLower().Equals(Settings.BatchClass.Name.ToLower()));
                    // When no cached class matches, the error is shown but the saved entry is
                    // still listed. Its AvailableFields then becomes null, so the cleanup below
                    // treats every one of its field links as missing.
                    if (bcLoaded == null)
                    {
                        MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_KofaxConnection_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_Kofax_BatchClass, Settings.BatchClass.Name));
                    }
                    BatchClasses.Clear();
                    // The saved instance, not the cached match, heads the list, and the match is
                    // left out of the rest so the class appears once. With cache [A, B, C] and B
                    // saved, the list becomes [saved B, A, C].
                    BatchClasses.Add(Settings.BatchClass as CeContentType);
                    (Settings.BatchClass as CeContentType).AvailableFields = bcLoaded?.AvailableFields;
                    // Relies on the cached instance being skipped by reference. If no match was
                    // found, bcLoaded is null and all cached classes are appended.
                    BatchClasses.AddRange(StaticExporters.ExporterKC.BatchClassesCached.Where(p => p != bcLoaded));
                }
                else
                {
                    // With no named batch class saved, the whole cache is listed unfiltered.
                    BatchClasses.Clear();
                    BatchClasses.AddRange(StaticExporters.ExporterKC.BatchClassesCached);
                }

                // Document, folder and form-type lists are rebuilt only when a batch class is
                // saved. Otherwise they keep whatever they held before.
                if (Settings.BatchClass != null)
                {
                    if (Settings.DocumentClass != null && !String.IsNullOrEmpty(Settings.DocumentClass.Name))
                    {
                        // Matches the saved document class by name ignoring case. The remaining
                        // entries are limited to classes whose Parent name equals the saved batch
                        // class name, also ignoring case.
                        var bcLoaded = StaticExporters.ExporterKC.DocumentClassesCached.FirstOrDefault(p => p.Name.ToLower().Equals(Settings.DocumentClass.Name.ToLower()));
                        if (bcLoaded == null)
                        {
                            MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_KofaxConnection_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_Kofax_DocumentClass, Settings.DocumentClass.Name));
                        }
                        DocumentClasses.Clear();
                        DocumentClasses.Add(Settings.DocumentClass as CeContentType);
                        (Settings.DocumentClass as CeContentType).AvailableFields = bcLoaded?.AvailableFields;
                        DocumentClasses.AddRange(StaticExporters.ExporterKC.DocumentClassesCached.Where(p => p != bcLoaded && p.Parent.Name.ToLower().Equals(Settings.BatchClass.Name.ToLower())));
                    }
                    else
                    {
                        DocumentClasses.Clear();
                        // This branch compares parent names with exact case, unlike the branch
                        // above, so a case difference from the saved batch name leaves the class
                        // out.
                        DocumentClasses.AddRange(StaticExporters.ExporterKC.DocumentClassesCached.Where(p => p.Parent.Name.Equals(Settings.BatchClass.Name)));
                    }

                    if (Settings.FolderClass != null && !String.IsNullOrEmpty(Settings.FolderClass.Name))
                    {
                        // Folder classes are matched by name with exact case. The rest are
                        // filtered by parent name ignoring case.
                        var bcLoaded = StaticExporters.ExporterKC.FolderClassesCached.FirstOrDefault(p => p.Name.Equals(Settings.FolderClass.Name));
                        if (bcLoaded == null)
                        {
                            MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_KofaxConnection_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_Kofax_FolderClass, Settings.FolderClass.Name));
                        }
                        FolderClasses.Clear();
                        FolderClasses.Add(Settings.FolderClass as CeContentType);
                        (Settings.FolderClass as CeContentType).AvailableFields = bcLoaded?.AvailableFields;
                        FolderClasses.AddRange(StaticExporters.ExporterKC.FolderClassesCached.Where(p => p != bcLoaded && p.Parent.Name.ToLower().Equals(Settings.BatchClass.Name.ToLower())));
                    }
                    else
                    {
                        FolderClasses.Clear();
                        FolderClasses.AddRange(StaticExporters.ExporterKC.FolderClassesCached.Where(p => p.Parent.Name.ToLower().Equals(Settings.BatchClass.Name.ToLower())));
                    }

                    // Form types depend on the saved document class, so they are rebuilt only when
                    // one exists.
                    if (Settings.DocumentClass != null)
                    {
                        if (Settings.FormType != null && !String.IsNullOrEmpty(Settings.FormType.Name))
                        {
                            var bcLoaded = StaticExporters.ExporterKC.FormTypesCached.FirstOrDefault(p => p.Name.Equals(Settings.FormType.Name));
                            if (bcLoaded == null)
                            {
                                MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_KofaxConnection_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_Kofax_FormType, Settings.FormType.Name));
                            }
                            FormTypes.Clear();
                            // Unlike the batch, document and folder levels, the saved form type
                            // does not receive AvailableFields from its cached match.
                            FormTypes.Add(Settings.FormType as CeContentType);
                            FormTypes.AddRange(StaticExporters.ExporterKC.FormTypesCached.Where(p => p != bcLoaded && p.Parent.Name.ToLower().Equals(Settings.DocumentClass.Name.ToLower())));
                        }
                        else
                        {
                            FormTypes.Clear();
                            FormTypes.AddRange(StaticExporters.ExporterKC.FormTypesCached.Where(p => p.Parent.Name.ToLower().Equals(Settings.DocumentClass.Name.ToLower())));
                        }
                    }
                }

                // Resumes all four lists, so each one now raises a single refresh for the changes
                // made above.
                BatchClasses.ResumeNotifications();
                FormTypes.ResumeNotifications();
                DocumentClasses.ResumeNotifications();
                FolderClasses.ResumeNotifications();

                //CLeanup structure fieldlinks
                if (Settings.BatchClass != null)
                {
                    // Collects the batch field links whose Name is missing from AvailableFields,
                    // compared ignoring case. ToList materializes them before the loop removes
                    // items from FieldLinks. When AvailableFields is null, "?? false" counts every
                    // link as missing. Example: links [Date, Total] with fields [DATE] give
                    // [Total].
                    var notFound = Settings.BatchClass.FieldLinks.Where(p => !((Settings.BatchClass as CeContentType).AvailableFields?.Any(q => q.Equals(p.Name, StringComparison.InvariantCultureIgnoreCase)) ?? false)).ToList();
                    foreach (var field in notFound)
                    {
                        // Asks the user about each missing link. Only confirmed links are removed,
                        // and declined ones stay in the profile.
                        if (MessageHandler.SendConfirm(Brateria.Enterprise.Designer.Properties.Resources.Message_MissingField_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_MissingBatchField, field.Name)))
                        {
                            Settings.BatchClass.FieldLinks.Remove(field);
                        }
                    }
                    // Offers the mapping view the current field names of the batch class, which
                    // may be null when no cached match was found.
                    _batchFieldMappingsVM.FieldCollectionKV = (Settings.BatchClass as CeContentType).AvailableFields;
                }

                // Unlike the batch level, the document and folder levels also require a non-empty
                // name before cleanup.
                if (Settings.DocumentClass != null && !String.IsNullOrEmpty(Settings.DocumentClass.Name))
                {
                    var notFound = Settings.DocumentClass.FieldLinks.Where(p => !((Settings.DocumentClass as CeContentType).AvailableFields?.Any(q => q.Equals(p.Name, StringComparison.InvariantCultureIgnoreCase)) ?? false)).ToList();
                    foreach (var field in notFound)
                    {
                        if (MessageHandler.SendConfirm(Brateria.Enterprise.Designer.Properties.Resources.Message_MissingField_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_MissingIndexField, field.Name)))
                        {
                            Settings.DocumentClass.FieldLinks.Remove(field);
                        }
                    }
                    _documentFieldMappingsVM.FieldCollectionKV = (Settings.DocumentClass as CeContentType).AvailableFields;
                }

                if (Settings.FolderClass != null && !String.IsNullOrEmpty(Settings.FolderClass.Name))
                {
                    var notFound = Settings.FolderClass.FieldLinks.Where(p => !((Settings.FolderClass as CeContentType).AvailableFields?.Any(q => q.Equals(p.Name, StringComparison.InvariantCultureIgnoreCase)) ?? false)).ToList();
                    foreach (var field in notFound)
                    {
                        if (MessageHandler.SendConfirm(Brateria.Enterprise.Designer.Properties.Resources.Message_MissingField_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_MissingFolderField, field.Name)))
                        {
                            Settings.FolderClass.FieldLinks.Remove(field);
                        }
                    }
                    _folderFieldMappingsVM.FieldCollectionKV = (Settings.FolderClass as CeContentType).AvailableFields;
                }

                // Raised after all lists and fields are settled, so bindings re-read the sub-view
                // models and the selected classes in their final state.
                OnPropertyChanged("BatchFieldMappingsVM");
                OnPropertyChanged("DocumentFieldMappingsVM");
                OnPropertyChanged("FolderFieldMappingsVM");

                OnPropertyChanged("BatchClass");
                OnPropertyChanged("DocumentClass");
                OnPropertyChanged("FormType");
                OnPropertyChanged("FolderClass");
            }
            catch (Exception e)
            {
                // The first popup gives a summary with the message; the second adds the stack
                // trace.
                MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_KofaxConnection_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_Kofax_BatchCollection, e.Message));
                MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_KofaxConnection_Title, e.Message + " : " + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns the connection result. Any exception escaping ConnectToKc is shown in a popup
        /// and turns into false.
        /// </summary>
        public override async Task<bool> Initialize()
        {
            try
            {
                return await ConnectToKc();
            }
            catch (Exception e)
            {
                MessageHandler.SendPopupError(null, e.Message);
            }
            return false;
        }

        #endregion

        #region Properties

        public ProfileStringSelectViewModel AuthenticationVM => _authenticationVM;

        /// <summary>
        /// The three mapping setters replace the sub-view model and raise change notification under
        /// the property's own name.
        /// </summary>
        public KcFieldMappingsViewModel FolderFieldMappingsVM
        {
            get { return _folderFieldMappingsVM; }
            set
            {
                _folderFieldMappingsVM = value;
                OnPropertyChanged("FolderFieldMappingsVM");
            }
        }

        public KcFieldMappingsViewModel DocumentFieldMappingsVM
        {
            get { return _documentFieldMappingsVM; }
            set
            {
                _documentFieldMappingsVM = value;
                OnPropertyChanged("DocumentFieldMappingsVM");
            }
        }

        public KcFieldMappingsViewModel BatchFieldMappingsVM
        {
            get { return _batchFieldMappingsVM; }
            set
            {
                _batchFieldMappingsVM = value;
                OnPropertyChanged("BatchFieldMappingsVM");
            }
        }

        /// <summary>
        /// Without an exporter cache, the getter adds the saved class to BatchClasses so the combo
        /// box can still show it. The Contains check keeps repeated reads from adding duplicates.
        /// </summary>
        public CeContentType BatchClass
        {
            get
            {
                if ((StaticExporters.ExporterKC == null || StaticExporters.ExporterKC.BatchClassesCached == null) && !BatchClasses.Contains(Settings.BatchClass as CeContentType))
                {
                    BatchClasses.Add(Settings.BatchClass as CeContentType);
                }

                return Settings.BatchClass as CeContentType;
            }
            set
            {
                // Ignores null and a reselection of the current instance, so the view cannot clear
                // the batch class through this setter.
                if (value != null && Settings.BatchClass != value)
                {
                    Settings.BatchClass = value;
                    // Resets the child selections before refilling their lists. Each null
                    // assignment stores null in Settings and clears the matching mapping view.
                    DocumentClass = null;
                    FormType = null;
                    FolderClass = null;
                    DocumentClasses.Clear();
                    // Filters by the new batch class name with exact case.
                    // StaticExporters.ExporterKC must be set here, since its caches are read
                    // directly.
                    DocumentClasses.AddRange(StaticExporters.ExporterKC.DocumentClassesCached.Where(p => p.Parent.Name.Equals(Settings.BatchClass.Name)));
                    FolderClasses.Clear();
                    FolderClasses.AddRange(StaticExporters.ExporterKC.FolderClassesCached.Where(p => p.Parent.Name.Equals(Settings.BatchClass.Name)));

                    if (value != null)
                    {
                        // Replaces any priority chosen earlier with the priority the exporter
                        // reports for the new batch class, then notifies BatchPriority.
                        Settings.BatchPriority = StaticExporters.ExporterKC.GetPriority(value.Name);
                    }

                    OnPropertyChanged("BatchClass");
                    OnPropertyChanged("BatchPriority");
                    BatchFieldMappingsVM.OnPropertyChanged("FieldLinks");

                    if (Settings.BatchClass != null)
                    {
                        // Retargets the batch mapping view to the new class and its available
                        // fields before asking it to refresh its links.
                        BatchFieldMappingsVM.BaseContentType = value;
                        BatchFieldMappingsVM.FieldCollectionKV = value.AvailableFields;
                        BatchFieldMappingsVM.OnPropertyChanged("FieldLinks");
                    }
                    else
                    {
                        BatchFieldMappingsVM.FieldCollection.Clear();
                        BatchFieldMappingsVM.OnPropertyChanged("FieldLinks");
                    }
                }
            }
        }

        public string BatchNameFormat
        {
            get { return Settings.BatchNameFormat; }
            set
            {
                Settings.BatchNameFormat = value;
                OnPropertyChanged("BatchNameFormat");
            }
        }

        public string BatchDescription
        {
            get { return Settings.BatchDescription; }
            set
            {
                Settings.BatchDescription = value;
                OnPropertyChanged("BatchDescription");
            }
        }

        /// <summary>
        /// The choices offered for this value come from BatchPriorities, which holds 1 through 10.
        /// </summary>
        public int BatchPriority
        {
            get { return Settings.BatchPriority; }
            set
            {
                Settings.BatchPriority = value;
                OnPropertyChanged("BatchPriority");
            }
        }

        /// <summary>
        /// Returns the saved document class when it has a name. Without an exporter cache, it also
        /// sets that class's Parent to the saved batch class and adds it to the list. With nothing
        /// saved, the first list entry is shown, so that entry acts as the default.
        /// </summary>
        public CeContentType DocumentClass
        {
            get
            {
                if (Settings.DocumentClass != null && !String.IsNullOrEmpty(Settings.DocumentClass.Name))
                {
                    if (StaticExporters.ExporterKC == null || StaticExporters.ExporterKC.BatchClassesCached == null)
                    {
                        (Settings.DocumentClass as CeContentType).Parent = Settings.BatchClass;
                        if (!DocumentClasses.Contains(Settings.DocumentClass as CeContentType))
                            DocumentClasses.Add(Settings.DocumentClass as CeContentType);
                    }

                    return Settings.DocumentClass as CeContentType;
                }

                if (DocumentClasses != null && DocumentClasses.Count > 0)
                {
                    return DocumentClasses[0];
                }

                return null;
            }
            set
            {
                // Choosing an entry with the same name as the first list entry stores null. For
                // example, with list [X, Y], choosing X saves null and choosing Y saves Y. A
                // non-null value with an empty list throws on index 0.
                if (value == null || value.Name.Equals(DocumentClasses[0].Name))
                {
                    Settings.DocumentClass = null;
                }
                else
                {
                    Settings.DocumentClass = value;
                }

                // Refills form types for the new document class. Assigning FormTypes[0] then
                // stores null through the FormType setter's first-entry rule, so changing the
                // document class clears any saved form type. The filter must yield at least one
                // form type, or index 0 throws.
                FormTypes.Clear();
                if (Settings.DocumentClass != null)
                {
                    FormTypes.AddRange(StaticExporters.ExporterKC.FormTypesCached.Where(p => p.Parent.Name.Equals(Settings.DocumentClass.Name)));
                    FormType = FormTypes[0];
                }
                else
                {
                    FormType = null;
                }

                OnPropertyChanged("DocumentClass");

                // When the document class is set, the mapping view moves to it and its fields.
                // Otherwise its field list is cleared.
                if (_documentFieldMappingsVM != null)
                {
                    if (Settings.DocumentClass != null)
                    {
                        _documentFieldMappingsVM.BaseContentType = value;
                        _documentFieldMappingsVM.FieldCollectionKV = value.AvailableFields;
                        _documentFieldMappingsVM.OnPropertyChanged("FieldLinks");
                    }
                    else
                    {
                        _documentFieldMappingsVM.FieldCollection.Clear();
                        _documentFieldMappingsVM.OnPropertyChanged("FieldLinks");
                    }
                }
            }
        }

        /// <summary>
        /// Unlike DocumentClass, the getter returns a saved folder class even when its name is
        /// empty. Without a cache, it sets Parent to the saved batch class and adds the class to
        /// the list.
        /// </summary>
        public CeContentType FolderClass
        {
            get
            {
                if (Settings.FolderClass != null)
                {
                    if (StaticExporters.ExporterKC == null || StaticExporters.ExporterKC.BatchClassesCached == null)
                    {
                        (Settings.FolderClass as CeContentType).Parent = Settings.BatchClass;
                        if (!FolderClasses.Contains(Settings.FolderClass as CeContentType))
                            FolderClasses.Add(Settings.FolderClass as CeContentType);
                    }
                    return Settings.FolderClass as CeContentType;
                }

                if (FolderClasses != null && FolderClasses.Count > 0)
                {
                    return FolderClasses[0];
                }
                return null;
            }
            set
            {
                // Uses the same first-entry rule as DocumentClass: picking the first listed folder
                // class, or null, stores null.
                if (value == null || value.Name.Equals(FolderClasses[0].Name))
                {
                    Settings.FolderClass = null;
                }
                else
                {
                    Settings.FolderClass = value;
                }

                OnPropertyChanged("FolderClass");

                // Points the folder mapping view at the chosen class and its fields, or clears its
                // fields when no folder class is stored.
                if (Settings.FolderClass != null)
                {
                    _folderFieldMappingsVM.BaseContentType = value;
                    _folderFieldMappingsVM.FieldCollectionKV = value.AvailableFields;
                    FolderFieldMappingsVM.OnPropertyChanged("FieldLinks");
                }
                else
                {
                    _folderFieldMappingsVM.FieldCollection.Clear();
                    _folderFieldMappingsVM.OnPropertyChanged("FieldLinks");
                }
            }
        }

        /// <summary>
        /// Without a cache, a saved form type gets the saved document class as Parent and is added
        /// to the list. With nothing saved, the first entry is returned.
        /// </summary>
        public CeContentType FormType
        {
            get
            {
                if (Settings.FormType != null)
                {
                    if (StaticExporters.ExporterKC == null || StaticExporters.ExporterKC.BatchClassesCached == null)
                    {
                        (Settings.FormType as CeContentType).Parent = Settings.DocumentClass;
                        if (!FormTypes.Contains(Settings.FormType as CeContentType))
                            FormTypes.Add(Settings.FormType as CeContentType);
                    }
                    return Settings.FormType as CeContentType;
                }

                if (FormTypes != null && FormTypes.Count > 0)
                {
                    return FormTypes[0];
                }
                return null;
            }
            set
            {
                // Picking the first listed form type, or null, stores null. The value must not be
                // non-null while FormTypes is empty, or index 0 throws.
                if (value == null || value.Name.Equals(FormTypes[0].Name))
                {
                    Settings.FormType = null;
                }
                else
                {
                    Settings.FormType = value;
                }
                OnPropertyChanged("FormType");
                // Also re-raises DocumentClass and asks the document mapping view to refresh its
                // links after the form type changes.
                OnPropertyChanged("DocumentClass");
                DocumentFieldMappingsVM?.OnPropertyChanged("FieldLinks");
            }
        }
        public bool EnableAutomaticSeparationAndFormId
        {
            get { return Settings.EnableAutomaticSeparationAndFormId; }
            set
            {
                Settings.EnableAutomaticSeparationAndFormId = value;
                OnPropertyChanged("EnableAutomaticSeparationAndFormId");
            }
        }

        /// <summary>
        /// Each list is created on first read, so code may call Clear, Add or SuspendNotifications
        /// on it without a null check.
        /// </summary>
        public RadObservableCollection<CeContentType> BatchClasses
        {
            get
            {
                if (_batchClasses == null)
                {
                    _batchClasses = new RadObservableCollection<CeContentType>();
                }
                return _batchClasses;
            }
        }
        public RadObservableCollection<CeContentType> FormTypes
        {
            get
            {
                if (_formTypes == null)
                {
                    _formTypes = new RadObservableCollection<CeContentType>();
                }
                return _formTypes;
            }
        }
        public RadObservableCollection<CeContentType> DocumentClasses
        {
            get
            {
                if (_documentClasses == null)
                {
                    _documentClasses = new RadObservableCollection<CeContentType>();
                }
                return _documentClasses;
            }
        }
        public RadObservableCollection<CeContentType> FolderClasses
        {
            get
            {
                if (_folderClasses == null)
                {
                    _folderClasses = new RadObservableCollection<CeContentType>();
                }
                return _folderClasses;
            }
        }

        /// <summary>
        /// Builds a new list holding 1 through 10 on every read.
        /// </summary>
        public List<int> BatchPriorities
        {
            get
            {
                var temp = new List<int>();
                for (var i = 1; i <= 10; i++)
                {
                    temp.Add(i);
                }
                return temp;
            }
        }

        public int ResponseTimeout
        {
            get { return Settings.ResponseTimeout; }
            set
            {
                Settings.ResponseTimeout = value;
                OnPropertyChanged("ResponseTimeout");
            }
        }

        #endregion

        #region ContextMenu

        public override void ComposeContextMenu()
        {
            ComposeContextMenuFields(false, false, false, false);
        }

        #endregion

        #region Connection to KC

        /// <summary>
        /// Connects at most once while the static exporter exists. It reads the registry version,
        /// initializes the exporter, logs in with the first profile of the matching authentication
        /// type, or with empty credentials when none exists, and then loads the lists. It returns
        /// false only after cancellation or an exception.
        /// </summary>
        protected async Task<bool> ConnectToKc()
        {

            // Each progress report goes to SendMessage, which updates the busy text and forwards
            // the text to MessageHandler.
            var progress = new Common.ConsoleProgress<ProgressMessage>(data => SendMessage(data));
            try
            {
                progress.Report(new ProgressMessage("KC start"));
                {
                    // If the exporter already exists, nothing is reconnected or reloaded, and the
                    // method returns true.
                    if (StaticExporters.ExporterKC == null)
                    {
                        // A new token source for this attempt. The finally block disposes it.
                        cts = new CancellationTokenSource();
                        progress.Report(new ProgressMessage("KC before task"));
                        IsBusy = true;
                        // Registry access, exporter initialization and login run on the thread
                        // pool. If the token is cancelled before the task starts, an
                        // OperationCanceledException reaches the catch below.
                        await Task.Run(() =>
                        {
                            progress.Report(new ProgressMessage("KC in task"));
                            // Opens a registry key under LocalMachine. If the key is missing, the
                            // version exception below ends the attempt.
                            var path =
                                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                                    "Software\\wow6432node\\Kofax Image Products\\Ascent Capture\\3.0");
                            if (path != null)
                            {
                                progress.Report(new ProgressMessage("KC key found"));
                                var version = path.GetValue("CurrentVersion") as string;
                                if (version != null)
                                {
                                    // The CurrentVersion value must start with the character "1":
                                    // "11.0" passes and "9.5" throws. If the value is absent, the
                                    // check is skipped and the connection goes ahead.
                                    if (!version.StartsWith("1"))
                                    {
                                        throw new InvalidKofaxCaptureVersionException(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_Kofax_Version);
                                    }
                                }
                            }
                            else
                            {
                                progress.Report(new ProgressMessage("KC key not found"));
                                throw new InvalidKofaxCaptureVersionException(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_Kofax_Version);
                            }

                            progress.Report(new ProgressMessage("KC before initialize"));
                            // Initializes the shared exporter, passing the same progress reporter
                            // and cancellation token.
                            StaticExporters.InitializeKcExporter(progress, cts.Token);
                            progress.Report(new ProgressMessage("KC after intialize"));
                            // When there are no KC authentication profiles, no login happens and
                            // the task ends right after initialization.
                            if (ProfilesCollection.KcAuthenticationProfiles != null && ProfilesCollection.KcAuthenticationProfiles.Count > 0)
                            {
                                progress.Report(new ProgressMessage("KC check auth profile"));
                                // Looks for a profile whose AuthenticationType equals the member
                                // tested here. The first such profile supplies the credentials
                                // below.
                                if (ProfilesCollection.KcAuthenticationProfiles.Any(p => (p as AuthenticationSettings).AuthenticationType == AuthenticationTypes.Kofax))
                                {
                                    progress.Report(new ProgressMessage("KC auth prof match"));
                                    var authProfile = ProfilesCollection.KcAuthenticationProfiles.First(
                                                p =>
                                                    (p as AuthenticationSettings).AuthenticationType ==
                                                    AuthenticationTypes.Kofax) as AuthenticationSettings;

                                    // Reads the user name and password from the profile viewed as
                                    // SettingsProfileProtected. Only the user name is written to
                                    // the progress text.
                                    var userName =
                                        authProfile.AuthenticationType == AuthenticationTypes.Kofax
                                            ? (authProfile as SettingsProfileProtected).UserName
                                            : "";
                                    var password = authProfile.AuthenticationType == AuthenticationTypes.Kofax
                                        ? (authProfile as SettingsProfileProtected).PassWord
                                        : "";
                                    progress.Report(new ProgressMessage("KC before LoginToRuntimeSession: " + userName));
                                    // A non-null result means the login succeeded and carries the
                                    // authentication profile to keep.
                                    var result = StaticExporters.ExporterKC.LoginToRuntimeSession(userName, password);
                                    if (result != null)
                                    {
                                        progress.Report(new ProgressMessage("KC after LoginToRuntimeSession"));
                                        if (result.AuthenticationType == AuthenticationTypes.Kofax)
                                        {
                                            // Replaces any stored profile with the same name,
                                            // compared ignoring case, with the profile returned by
                                            // the login.
                                            ProfilesCollection.KcAuthenticationProfiles.Remove(ProfilesCollection
                                                .KcAuthenticationProfiles.FirstOrDefault(
                                                    p => p.Name.ToLower().Equals(result.Name.ToLower())));
                                            ProfilesCollection.KcAuthenticationProfiles.Add(result);
                                        }

                                        // These reports only change the busy text. The lists
                                        // themselves are filled by LoadCollections after the task
                                        // completes.
                                        progress.Report(new ProgressMessage("KC before preload objects"));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_BatchClasses));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_DocumentClasses));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_FolderClasses));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_FormTypes));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_Connected));
                                    }
                                    else
                                    {
                                        progress.Report(new ProgressMessage("KC error connect"));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_ConnectKofax));
                                    }
                                }
                                else
                                {
                                    // Profiles exist, but none has the matching type, so the login
                                    // uses empty credentials.
                                    progress.Report(new ProgressMessage("KC before LoginToRuntimeSession no Auth"));
                                    progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_Connecting));

                                    var result = StaticExporters.ExporterKC.LoginToRuntimeSession("", "");
                                    if (result != null)
                                    {
                                        progress.Report(new ProgressMessage("KC after LoginToRuntimeSession no Auth"));
                                        if (result.AuthenticationType == AuthenticationTypes.Kofax)
                                        {
                                            ProfilesCollection.KcAuthenticationProfiles.Remove(ProfilesCollection
                                                .KcAuthenticationProfiles.FirstOrDefault(
                                                    p => p.Name.ToLower().Equals(result.Name.ToLower())));
                                            ProfilesCollection.KcAuthenticationProfiles.Add(result);
                                        }
                                        progress.Report(new ProgressMessage("KC before preload objects no auth"));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_BatchClasses));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_DocumentClasses));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_FolderClasses));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_FormTypes));
                                        progress.Report(new ProgressMessage(Brateria.Enterprise.Designer.Properties.Resources.SplashScreen_KC_Connected));
                                    }
                                    else
                                    {
                                        progress.Report(new ProgressMessage("KC error connect"));
                                        // In this branch a failed login is reported through
                                        // SendError; the other branch only reports progress text.
                                        MessageHandler.SendError(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_ConnectKofax);
                                    }
                                }
                            }

                        }, cts.Token);


                        // Runs after the background task finishes, so the lists are filled from
                        // the exporter that was just set up.
                        progress.Report(new ProgressMessage("KC before loadcollections"));
                        LoadCollections();
                        progress.Report(new ProgressMessage("KC after loadcollections"));
                    }


                    // Also returned when the exporter already existed, when no login took place,
                    // or when the login returned null.
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation, the static exporter is disposed and cleared, so the next call
                // starts a fresh connection.
                StaticExporters.ExporterKC?.Dispose();
                StaticExporters.ExporterKC = null;
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (Exception e)
            {
                // For any other failure, it reports the error and disposes the exporter inside its
                // own try, so a failing Dispose cannot escape. It then clears the exporter and
                // shows a popup; the method returns false.
                progress.Report(new ProgressMessage("KC error #1 " + e.Message + " - " + e.StackTrace));
                try
                {
                    StaticExporters.ExporterKC?.Dispose();
                }
                catch (Exception)
                {
                    progress.Report(new ProgressMessage("KC error #2 " + e.Message + " - " + e.StackTrace));
                }
                StaticExporters.ExporterKC = null;
                IsBusy = false;
                progress.Report(new ProgressMessage("KC error #3 " + e.Message + " - " + e.StackTrace));
                MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_KofaxConnection_Title, String.Format(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_ConnectKofax, e.Message));
            }
            finally
            {
                // Runs on every path: it disposes the token source and clears the busy flag.
                cts?.Dispose();
                IsBusy = false;
            }
            return false;
        }

        /// <summary>
        /// Shows each message as the busy text. Messages of type Error go to SendError with a fixed
        /// prefix; all other types go to SendMessage.
        /// </summary>
        protected override void SendMessage(ProgressMessage message)
        {
            BusyContent = message.Text;
            switch (message.Type)
            {
                case ProgressTypes.Error:
                    MessageHandler.SendError("Error connecting to Kofax Capture: " + message.Text);
                    break;
                default:
                    MessageHandler.SendMessage(message.Text);
                    break;
            }
        }
        #endregion
    }
}
