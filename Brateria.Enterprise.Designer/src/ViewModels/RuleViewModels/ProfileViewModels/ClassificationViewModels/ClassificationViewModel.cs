/*
 * Edits the classification settings of a profile. It keeps a list of document-type tree view
 * models in step with Settings.DocumentTypes. It imports document type hierarchies and their
 * fields from semicolon-separated CSV, or a flat list from a JSON catalog, and exports them back
 * to CSV. It also runs a test classification of one file. After construction, adds and removes on
 * DocumentTypeVmList are copied into the settings through the collection handler. The imports
 * write Settings.DocumentTypes directly, then rebuild the view-model list with notifications
 * suspended and clear the cached picker list so it refills on its next read.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Brateria.Enterprise.Activities.Classification;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using System.Collections.Generic;
using Telerik.Windows.Data;
using System.Linq;
using System;
using System.IO;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels
{
    /// <summary>
    /// View model for a classification profile; its Settings property is the base SelectedProfile
    /// cast to ClassificationSettings.
    /// </summary>
    public sealed class ClassificationViewModel : SettingsProfileViewModel
    {
        /// <summary>
        /// Cache behind DocumentTypesStringList; imports and AddDocType empty it rather than null
        /// it, and the getter refills any empty list.
        /// </summary>
        private List<KeyValuePair<Guid, string>> _documentTypesList;
        private ClassificationDocumentTypeTreeViewModel _selectedDocumentTypeVm;
        private RadObservableCollection<ClassificationDocumentTypeTreeViewModel> _documentTypeVmList;
        private DelegateCommand _importTypesCommand;
        private DelegateCommand _exportTypesCommand;
        private DelegateCommand _extrapolateSettingsCommand;

        /// <summary>
        /// Order matters here: the fields view model must exist before SelectedDocumentTypeVm is
        /// set, and the collection handler is attached only after the initial fill, so loading
        /// existing types does not re-insert them into Settings.DocumentTypes.
        /// </summary>
        public ClassificationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        {
            ClassificationPatternsVm = new ClassificationPatternsViewModel(Settings.Patterns, this);
            // Starts with no document type; the SelectedDocumentTypeVm setter later gives it the
            // selected type's DocumentType.
            ClassificationFieldsVm = new ClassificationFieldsViewModel(null ,this);

            //Initialize DocumentTypes - suspend notifications, avoid a notification per added item
            DocumentTypeVmList.SuspendNotifications();
            // Only the top-level types of the settings get an entry here.
            foreach (DocumentType documentType in Settings.DocumentTypes)
            {
                DocumentTypeVmList.Add(new ClassificationDocumentTypeTreeViewModel(this, documentType, this));
            }
            DocumentTypeVmList.ResumeNotifications();

            //Select first document type
            if (DocumentTypeVmList.Count > 0)
                SelectedDocumentTypeVm = DocumentTypeVmList[0];

            //Handle DocumentTypeVmList collection changes 
            DocumentTypeVmList.CollectionChanged += DocumentTypeVmList_CollectionChanged;
        }

        /// <summary>
        /// Copies changes to the view-model list into Settings.DocumentTypes, using only the first
        /// item of NewItems or OldItems. Replace and Move throw, so any reordering must arrive as a
        /// remove followed by an add.
        /// </summary>
        private void DocumentTypeVmList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    //Move added item to its new position in Settings.DocumentTypes
                    int destination = DocumentTypeVmList.IndexOf((ClassificationDocumentTypeTreeViewModel)e.NewItems[0]);
                    // Removing before inserting lets a type that is already in the settings move
                    // to its new index instead of appearing twice. Example: settings [A,B,C], A
                    // re-added at view index 2 gives [B,C] and then [B,C,A]; a brand-new type is
                    // not found by Remove, so it is simply inserted at its index.
                    Settings.DocumentTypes.Remove(((ClassificationDocumentTypeTreeViewModel)e.NewItems[0]).DocumentType);
                    Settings.DocumentTypes.Insert(destination, ((ClassificationDocumentTypeTreeViewModel)e.NewItems[0]).DocumentType);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    // Removes the matching DocumentType from the top-level settings list; a type
                    // that is not found there leaves the list unchanged.
                    var oldList = e.OldItems[0] as ClassificationDocumentTypeTreeViewModel;
                    Settings.DocumentTypes.Remove(oldList.DocumentType);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    throw new Exception("Unhandled ClassificationDocumentTypes observablecollection action: " + e.Action);
                case NotifyCollectionChangedAction.Move:
                    throw new Exception("Unhandled ClassificationDocumentTypes observablecollection action: " + e.Action);
                // A reset, such as a Clear, leaves Settings untouched; the imports depend on this
                // because they rebuild the settings before clearing the view list.
                case NotifyCollectionChangedAction.Reset:
                    break;
            }
        }

        /// <summary>
        /// The getter casts SelectedProfile, so it throws InvalidCastException if the profile is
        /// not ClassificationSettings; the setter raises change only for Settings.
        /// </summary>
        public ClassificationSettings Settings
        {
            get => (ClassificationSettings)SelectedProfile;
            set
            {
                SelectedProfile = value;
                OnPropertyChanged(nameof(Settings));
            }
        }

        public ClassificationPatternsViewModel ClassificationPatternsVm { get; set; }

        public ClassificationFieldsViewModel ClassificationFieldsVm { get; set; }

        /// <summary>
        /// Builds the picker list lazily: all types with their hierarchy text, sorted by that text,
        /// with a "&lt;Match condition value&gt;" entry put first. Example: values "Beta" and
        /// "Alpha" give [placeholder, Alpha, Beta]. Because the placeholder keeps the list
        /// non-empty, it is rebuilt only after someone clears it.
        /// </summary>
        public List<KeyValuePair<Guid, string>> DocumentTypesStringList
        {
            get
            {
                if (_documentTypesList == null)
                    _documentTypesList = [];

                if (!_documentTypesList.Any())
                {
                    _documentTypesList.AddRange(Settings.DocumentTypesAllWithHierarchy);
                    // OrderBy uses the default culture-aware string comparison and builds a new
                    // list, so the field now refers to a different list object than before.
                    _documentTypesList = [.. _documentTypesList.OrderBy(p => p.Value).ToList()];
                    _documentTypesList.Insert(0, new KeyValuePair<Guid, string>(Guid.Empty, "<Match condition value>"));
                }
                return _documentTypesList;
            }
        }

        public bool AllowMultipleMatches
        {
            get => Settings.AllowMultipleMatches;
            set
            {
                // Returns early when the value is unchanged, so no change notification is raised.
                if (Settings.AllowMultipleMatches == value) return;
                Settings.AllowMultipleMatches = value;
                OnPropertyChanged(nameof(AllowMultipleMatches));
            }
        }

        /// <summary>
        /// Selecting a type hands its DocumentType to the fields view model (null when cleared) and
        /// refreshes the newly selected tree item before announcing the change.
        /// </summary>
        public ClassificationDocumentTypeTreeViewModel SelectedDocumentTypeVm
        {
            get => _selectedDocumentTypeVm;
            set
            {
                if (_selectedDocumentTypeVm == value)
                    return;

                _selectedDocumentTypeVm = value;
                ClassificationFieldsVm.Settings = value?.DocumentType; 

                _selectedDocumentTypeVm?.RefreshView();

                OnPropertyChanged(nameof(SelectedDocumentTypeVm));
            }
        }

        /// <summary>
        /// Created on first access, so the property never returns null.
        /// </summary>
        public RadObservableCollection<ClassificationDocumentTypeTreeViewModel> DocumentTypeVmList => _documentTypeVmList ??= [];

        /// <summary>
        /// Always shows the option to reuse existing recognition files for this profile type.
        /// </summary>
        public override Visibility UseExistingRecogFilesVisibility => Visibility.Visible;

        /// <summary>
        /// All three commands can always execute; each command object is created on first access
        /// and then reused.
        /// </summary>
        public DelegateCommand ImportTypesCommand => _importTypesCommand ??= new DelegateCommand(p => { ImportFromCsv(); }, p => true);
        public DelegateCommand ExportTypesCommand => _exportTypesCommand ??= new DelegateCommand(p => { ExportToCsv(); }, p => true);
        public DelegateCommand ExtrapolateSettingsCommand => _extrapolateSettingsCommand ??= new DelegateCommand(p => { ExtrapolateSettings(); }, p => true);

        /// <summary>
        /// Imports document types from CSV or JSON. The CSV header decides the columns: columns
        /// starting with "level" come in name/display pairs, and columns starting with "field" come
        /// in sets of five. Each data row walks its level pairs, reusing or creating types, and
        /// then attaches its field sets to the deepest type reached. Any failure during the rows
        /// puts back the previous top-level list. All errors end in the outer catch as a popup.
        /// </summary>
        private void ImportFromCsv()
        {
            try
            {
                BrowseHandler browser = new BrowseHandler();
                browser.DefaultExtension = ".csv";
                browser.DefaultFilter = "Type files (*.csv;*.json)|*.csv;*.json|Csv files (.csv)|*.csv|Json catalog (.json)|*.json";
                // If the dialog is cancelled, nothing changes.
                if (browser.OpenFileDialog())
                {
                    // JSON catalog import.
                    if (Path.GetExtension(browser.SelectedLocation).Equals(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        // The JSON path skips all CSV handling; its exceptions also reach the
                        // outer catch here.
                        ImportTypesFromJson(browser.SelectedLocation);
                        return;
                    }

                    string[] lines = EncodingTextFileHelper.ReadAllLines(browser.SelectedLocation);
                    // Counts every line, blank ones included, minus the header, so a header plus
                    // three rows reports 3.
                    var rowsInfo = -1; //We start at -1 to skip header row and don't have to subtract it from rows count

                    //Read existing types so we can update the type when it exists
                    List<DocumentType> listTypes = Settings.DocumentTypesAll;
                    // Maps the id of every existing type at every level to its name, so a newly
                    // created type with a matching name can take over the existing id. A duplicate
                    // id would make Add throw before any setting is changed.
                    Dictionary<Guid, string> dictTypes = [];
                    foreach (DocumentType dt in listTypes)
                    {
                        dictTypes.Add(dt.Id, dt.Name);
                    }

                    // Copy of the top-level list references, used for rollback if a row fails.
                    List<DocumentType> previousTypes = [.. Settings.DocumentTypes];

                    //Reset local doc types only and rebuild
                    Settings.DocumentTypes.Clear();

                    // Both counts are set from the header line only and decide how every later row
                    // is indexed.
                    var pathParts = 0;
                    var columnParts = 0;
                    bool header = true;
                    try
                    {
                    foreach (string line in lines)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // A plain split with no quoting. Example header
                            // "Level0Name;Level0DisplayName;Field0Name;Field0DisplayName;Field0Locator;Field0Formatter;Field0ValidationRule"
                            // gives pathParts 2 and columnParts 5.
                            string[] parts = line.Split(';');

                            //Get paths and columns indexes
                            if (header)
                            {
                                for (int i = 0; i < parts.Length; i++)
                                {
                                    // Matching is by prefix and ignores case, so "LEVEL1Name"
                                    // counts. Level columns are expected before field columns,
                                    // because rows are indexed as levels first.
                                    if (parts[i].StartsWith("level", StringComparison.OrdinalIgnoreCase))
                                    {
                                        pathParts++;
                                    }

                                    if (parts[i].StartsWith("field", StringComparison.OrdinalIgnoreCase))
                                    {
                                        columnParts++;
                                    }
                                }


                                // Example: three level columns make an odd count and the import
                                // fails before any row is read.
                                if (pathParts % 2 != 0)
                                {
                                    throw new Exception("Each record must contain of one or multiple Name/displayname pairs (eg. name1;displayname1;childname1;childdisplayname2)");
                                }

                                // Each field takes exactly five columns, so the field column count
                                // must be a multiple of five.
                                if (columnParts % 5 != 0)
                                {
                                    throw new Exception("Each record must contain of one or multiple sets of FieldXName;FieldXDisplayName;FieldXLocator;FieldXFormatter;FieldXValidationRule");
                                }

                                header = false;
                            }
                            else
                            {
                                DocumentType currentDocType = null;
                                // Walks the levels in pairs. Level 0 searches the top-level list;
                                // deeper levels search the children of the type found so far.
                                // Example row "Invoices;;Incoming;In" with pathParts 4 gives
                                // top-level "Invoices" with child "Incoming" (display "In").
                                for (int i = 0; i < pathParts; i += 2)
                                {
                                    DocumentType documentType = null;
                                    if (i == 0)
                                    {
                                        // The top-level list was cleared above, so this only finds
                                        // types created by earlier rows of the same file; rows
                                        // that share a parent reuse it.
                                        documentType = Settings.DocumentTypes.FirstOrDefault(p => p.Name.Equals(parts[i], StringComparison.OrdinalIgnoreCase));
                                    }
                                    else
                                    {
                                        documentType = currentDocType.DocumentTypes.FirstOrDefault(p => p.Name.Equals(parts[i], StringComparison.OrdinalIgnoreCase));
                                    }

                                    // A blank name at a level creates nothing, so currentDocType
                                    // stays at the last level that was filled.
                                    if (documentType == null && !string.IsNullOrWhiteSpace(parts[i]))
                                    {
                                        documentType = new DocumentType(parts[i])
                                        {
                                            DisplayName = parts[i + 1]
                                        };
                                        // Looks up the id by name across all previous types,
                                        // ignoring case; if a name occurs at several levels, the
                                        // first entry enumerated wins.
                                        KeyValuePair<Guid, string> dtItem = dictTypes.FirstOrDefault(p => p.Value.Equals(parts[i], StringComparison.OrdinalIgnoreCase));
                                        if (dtItem.Key != Guid.Empty)
                                        {
                                            documentType.Id = dtItem.Key;
                                        }

                                        if (currentDocType == null)
                                        {
                                            Settings.DocumentTypes.Add(documentType);
                                        }
                                        else
                                        {
                                            documentType.ParentId = currentDocType.Id;
                                            // Joins with " > ". Example: a parent named "B" whose
                                            // ParentPath is "A" gives the child ParentPath "A >
                                            // B"; a top-level parent gives just its own name. The
                                            // display path is built the same way from display
                                            // names.
                                            documentType.ParentPath = !string.IsNullOrWhiteSpace(currentDocType.ParentPath) ? currentDocType.ParentPath + " > " + currentDocType.Name : currentDocType.Name;
                                            documentType.ParentPathDisplay = !string.IsNullOrWhiteSpace(currentDocType.ParentPathDisplay) ? currentDocType.ParentPathDisplay + " > " + currentDocType.DisplayName : currentDocType.DisplayName;
                                            currentDocType.DocumentTypes.Add(documentType);
                                        }
                                    }

                                    // Moves down to this level, whether the type was found or
                                    // created.
                                    if (documentType != null)
                                        currentDocType = documentType;
                                }

                                // Each five-column set is name, display name, locator, formatter
                                // and validation rule; a row shorter than the header throws
                                // IndexOutOfRangeException and triggers the rollback.
                                for (int i = pathParts; i < pathParts + columnParts; i += 5)
                                {
                                    // Skips empty field slots, and skips all fields of a row whose
                                    // level columns were all blank.
                                    if (string.IsNullOrWhiteSpace(parts[i]) || currentDocType == null)
                                        continue;

                                    //New extraction field
                                    ExtractionField extractionField = new()
                                    {
                                        Name = parts[i]
                                    };
                                    if (!string.IsNullOrWhiteSpace(parts[i + 1]))
                                    {
                                        extractionField.Description = parts[i + 1];
                                    }

                                    if (!string.IsNullOrWhiteSpace(parts[i + 2]))
                                    {
                                        string locPart = parts[i + 2];
                                        string? locField = null;
                                        // "Locator.Field" splits into the locator name and the
                                        // field name; anything after a second dot is dropped.
                                        if (parts[i + 2].Contains("."))
                                        {
                                            // contains dotted name for locator field
                                            string[] splitted = parts[i + 2].Split('.');
                                            locPart = splitted[0];
                                            locField = splitted[1];
                                        }

                                        // "[if_" must be tested before the general "[" test, since
                                        // both start with a bracket. Example "[if_ABC]" becomes
                                        // fixed value "abc" (lowercased); "[Name]" becomes
                                        // database-upload value "Name" with its case kept.
                                        if (locPart.StartsWith("[if_", StringComparison.OrdinalIgnoreCase))
                                        {
                                            extractionField.FixedValue = locPart.ToLower().Replace("[if_", "").Replace("]", "");
                                            extractionField.SetSearchType(SearchTypes.SearchFixedValue);
                                        }
                                        else if (locPart.StartsWith("[", StringComparison.OrdinalIgnoreCase))
                                        {
                                            extractionField.FixedValue = locPart.Replace("[", "").Replace("]", "");
                                            extractionField.SetSearchType(SearchTypes.SearchDatabaseUploadFile);
                                        }
                                        else
                                        {
                                            // Matches the locator by name, ignoring case; an
                                            // unknown name aborts the whole import.
                                            extractionField.Locator = LocatorsCollection.AllItems.FirstOrDefault(p => p.Name.Equals(locPart, StringComparison.OrdinalIgnoreCase));
                                            if (extractionField.Locator == null)
                                            {
                                                throw new Exception("Locator '" + locPart + "' does not exist!");
                                            }

                                            // Chooses the search type from the runtime locator
                                            // type and, where the locator has fields, finds
                                            // locField among them. The first matching case wins.
                                            // Person, Barcode, Format, Script and Combo locators
                                            // leave LocatorField unset.
                                            switch (extractionField.Locator)
                                            {
                                                case PersonLocator:
                                                    // Person locators set no search type.
                                                    break;
                                                case TableLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchTable);
                                                    extractionField.LocatorField = ((TableLocator)extractionField.Locator).TableLocatorFields.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case ZoneLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchZone);
                                                    extractionField.LocatorField = ((ZoneLocator)extractionField.Locator).Fields?.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case DatabaseLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchDatabase);
                                                    extractionField.LocatorField = ((DatabaseLocator)extractionField.Locator).Fields?.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case TrainableLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchTrainable);
                                                    extractionField.LocatorField = ((TrainableLocator)extractionField.Locator).Fields?.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case InvoiceLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchInvoice);
                                                    extractionField.LocatorField = ((InvoiceLocator)extractionField.Locator).Fields?.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case FunctionFileLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchFunctionFile);
                                                    extractionField.LocatorField = ((FunctionFileLocator)extractionField.Locator).Fields?.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case ClassLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchClassifier);
                                                    extractionField.LocatorField = ((ClassLocator)extractionField.Locator).Fields?.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case NlpLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchNlp);
                                                    extractionField.LocatorField = ((NlpLocator)extractionField.Locator).Fields?.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case MailHeaderLocator:
                                                    extractionField.SetSearchType(SearchTypes.SearchMailHeader);
                                                    extractionField.LocatorField = ((MailHeaderLocator)extractionField.Locator).Fields?.FirstOrDefault(p => p.Name.Equals(locField, StringComparison.OrdinalIgnoreCase));
                                                    break;
                                                case BarcodeLocator:
                                                    extractionField.SetSearchType(SearchTypes.Barcode);
                                                    break;
                                                case FormatLocator:
                                                    extractionField.SetSearchType(SearchTypes.Format);
                                                    break;
                                                case ScriptLocator:
                                                    extractionField.SetSearchType(SearchTypes.Script);
                                                    break;
                                                case ComboLocator:
                                                    extractionField.SetSearchType(SearchTypes.Combo);
                                                    break;
                                                default:
                                                    throw new Exception("Unhandled locator type: " + extractionField.Locator.GetType());
                                            }

                                            // A dotted field name that resolved to nothing throws.
                                            // This also happens for locator types that never set
                                            // LocatorField.
                                            if (extractionField.LocatorField == null && !string.IsNullOrWhiteSpace(locField))
                                            {
                                                throw new Exception($"Locator field '{locField}' of locator '{locPart}' does not exist!");
                                            }
                                        }
                                    }

                                    //New validation field
                                    ValidationField validationField = new()
                                    {
                                        Name = parts[i]
                                    };

                                    // Matches the formatter by name, ignoring case; an unknown
                                    // formatter aborts the import.
                                    if (!string.IsNullOrWhiteSpace(parts[i + 3]))
                                    {
                                        validationField.Formatter = FieldFormattersCollection.AllItems.FirstOrDefault(p => p.Name.Equals(parts[i + 3], StringComparison.OrdinalIgnoreCase));
                                        if (validationField.Formatter == null)
                                        {
                                            throw new Exception("Formatter '" + parts[i + 3] + "' does not exist!");
                                        }
                                    }

                                    // Blank rule column leaves the validation field without a
                                    // rule.
                                    if (!string.IsNullOrWhiteSpace(parts[i + 4]))
                                    {
                                        string valPart = parts[i + 4];
                                        string? valField = null;
                                        // The rule name before the first dot is looked up, and the
                                        // part after it names a field of a lookup rule.
                                        if (parts[i + 4].Contains("."))
                                        {
                                            // contains dotted name for locator field
                                            string[] splitted = parts[i + 4].Split('.');
                                            valPart = splitted[0];
                                            valField = splitted[1];
                                        }

                                        // The rule name is required to exist; an unknown name
                                        // throws.
                                        validationField.ValidationRule = ValidationRulesCollection.AllItems.FirstOrDefault(p => p.Name.Equals(valPart, StringComparison.OrdinalIgnoreCase));
                                        if (validationField.ValidationRule == null)
                                        {
                                            throw new Exception("Validation rule '" + valPart + "' does not exist!");
                                        }
                                        // Only lookup rules resolve the dotted field; an unmatched
                                        // field name is left null here without an error, unlike
                                        // locators.
                                        validationField.ValidationRuleField = (validationField.ValidationRule as IValidationRuleLookup)?.Fields?.FirstOrDefault(p => p.Name.Equals(valField, StringComparison.OrdinalIgnoreCase));
                                    }

                                    //Add to current document type level
                                    DocumentTypeField documentTypeField = new DocumentTypeField(extractionField, validationField)
                                    {
                                        Id = Guid.NewGuid()
                                    };
                                    // Fields are appended in column order, and each one gets a
                                    // fresh id on every import.
                                    currentDocType.DocumentTypeFields.Add(documentTypeField);
                                }
                            }
                        }

                        rowsInfo++;
                    }
                    }
                    catch
                    {
                        // Puts back the previous top-level types. The import only created new
                        // objects, so those earlier types were never changed.
                        Settings.DocumentTypes.Clear();
                        foreach (DocumentType previousType in previousTypes)
                        {
                            Settings.DocumentTypes.Add(previousType);
                        }
                        // Rethrows so the outer catch shows the error; the view list is not
                        // rebuilt on failure.
                        throw;
                    }

                    //Reset document types list
                    DocumentTypeVmList.SuspendNotifications();
                    DocumentTypeVmList.Clear();
                    foreach (DocumentType documentType in Settings.DocumentTypes)
                    {
                        DocumentTypeVmList.Add(new ClassificationDocumentTypeTreeViewModel(this, documentType, this));
                    }
                    DocumentTypeVmList.ResumeNotifications();

                    // Empties the picker cache so its next read includes the imported names.
                    _documentTypesList?.Clear();

                    MessageHandler.SendPopupMessage.Invoke("Document type import", $"Successfully added {rowsInfo} new document types.");
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke("Error import types", "Error importing types: " + ex.Message);
            }
        }

        /// <summary>
        /// Imports document types from a JSON catalog with a 'processen' array of items with 'id' and 'verbatim.titel'.
        /// Each process becomes a flat document type (display name = titel, technical name = id).
        /// Existing type ids are preserved when the technical name matches.
        /// </summary>
        private void ImportTypesFromJson(string path)
        {
            // Stops with an error before any setting changes when the catalog has no processes.
            var catalog = ContentCatalog.Load(path, new ContentMatchOptions());
            if (catalog.Processes.Count == 0)
            {
                throw new Exception("No processes found in the JSON catalog (expected a 'processen' array with 'id' and 'verbatim.titel').");
            }

            // Preserve ids of existing types whose technical name matches a catalog process id.
            Dictionary<string, Guid> existing = new(StringComparer.OrdinalIgnoreCase);
            // Indexer assignment allows duplicate names; the last id seen for a name wins, with
            // names compared ignoring case.
            foreach (DocumentType dt in Settings.DocumentTypesAll)
            {
                existing[dt.Name] = dt.Id;
            }

            // Replaces the whole top-level list, so nested types and fields defined before are
            // dropped from it.
            Settings.DocumentTypes.Clear();
            int imported = 0;
            foreach (CatalogProcess process in catalog.Processes)
            {
                // Processes without an id are skipped and not counted.
                if (string.IsNullOrWhiteSpace(process.Id)) continue;
                // The id becomes the technical name; the display name falls back to the id when
                // the title is blank, so id "P1" with an empty title gives "P1" for both.
                var documentType = new DocumentType(process.Id)
                {
                    DisplayName = string.IsNullOrWhiteSpace(process.Titel) ? process.Id : process.Titel
                };
                if (existing.TryGetValue(process.Id, out Guid id))
                {
                    documentType.Id = id;
                }
                Settings.DocumentTypes.Add(documentType);
                imported++;
            }

            DocumentTypeVmList.SuspendNotifications();
            DocumentTypeVmList.Clear();
            foreach (DocumentType documentType in Settings.DocumentTypes)
            {
                DocumentTypeVmList.Add(new ClassificationDocumentTypeTreeViewModel(this, documentType, this));
            }
            DocumentTypeVmList.ResumeNotifications();

            _documentTypesList?.Clear();

            MessageHandler.SendPopupMessage.Invoke("Document type import", $"Successfully imported {imported} document types from the JSON catalog.");
        }

        /// <summary>
        /// Writes a CSV in the layout ImportFromCsv reads. The level columns are sized by the
        /// deepest type path and the field sets by the largest field count. There is one row per
        /// type that has no children, sorted by FullDescription, and shorter rows are padded with
        /// empty columns.
        /// </summary>
        private void ExportToCsv()
        {
            try
            {
                BrowseHandler browser = new BrowseHandler();
                browser.DefaultExtension = ".csv";
                browser.DefaultFilter = "Csv files (.csv)|*.csv";
                if (browser.SaveFileDialog())
                {
                    List<DocumentType> docTypes = Settings.DocumentTypesAll;
                    // Depth comes from splitting FullDescription on '>'; "A > B > C" gives 3, so
                    // headers run Level0 to Level2. An empty type list makes Max throw, which is
                    // caught below.
                    var maxPartsPath = docTypes.Max(p => p.FullDescription.Split('>').Length);
                    var maxPartsField = docTypes.Max(p => p.DocumentTypeFields.Count);

                    StringBuilder sbOut = new StringBuilder();


                    for (int i = 0; i < maxPartsPath; i++)
                    {
                        // A separator is written only between level pairs; field headers always
                        // start with one, because levels come first.
                        sbOut.Append($"{(i > 0 ? ";" : "")}Level{i}Name;Level{i}DisplayName");
                    }

                    for (int i = 0; i < maxPartsField; i++)
                    {
                        sbOut.Append($";Field{i}Name;Field{i}DisplayName;Field{i}Locator;Field{i}Formatter;Field{i}ValidationRule");
                    }

                    sbOut.Append(Environment.NewLine);

                    // Types that have children appear only as level columns of their descendants.
                    List<DocumentType> sortedList = docTypes.Where(p => p.DocumentTypes.Count == 0).OrderBy(p => p.FullDescription).ToList();
                    foreach (DocumentType doctype in sortedList)
                    {
                        string[] parts = doctype.FullDescription.Split('>');
                        string[] displayParts = doctype.FullDescriptionDisplay.Split('>');

                        for (int i = 0; i < parts.Length; i++)
                        {
                            if (i > 0)
                            {
                                sbOut.Append(";");
                            }
                            // Writes each name with its display name left empty when it equals the
                            // name. If name and display paths split into different counts, only
                            // names are written. Example: names "Inv > In" with display "Invoices
                            // > In" give "Inv;Invoices;In;".
                            if (parts.Length == displayParts.Length)
                            {
                                sbOut.Append($"{parts[i].Trim()};{(displayParts[i].Trim().Equals(parts[i].Trim()) ? "" : displayParts[i].Trim())}");
                            }
                            else
                            {
                                sbOut.Append($"{parts[i].Trim()};");
                            }
                        }

                        // Example: with maxPartsPath 3 and a leaf of depth 2, one ";;" is
                        // appended.
                        for (int i = parts.Length; i < maxPartsPath; i++)
                        {
                            sbOut.Append(";;");
                        }

                        for (int i = 0; i < maxPartsField; i++)
                        {
                            if (i < doctype.DocumentTypeFields.Count)
                            {
                                var fld = doctype.DocumentTypeFields[i];
                                IExtractionField extractionField = fld.ExtractionField;
                                ValidationField? validationField = fld.ValidationField as ValidationField;
                                // Writes locator and rule as "Name" or "Name.Field", the dotted
                                // form that the import splits again.
                                sbOut.Append($";{fld.Name.Trim()};{(fld.Name.Trim().Equals(extractionField.Description?.Trim()) ? "" : extractionField.Description?.Trim())};" +
                                             $"{extractionField.Locator?.Name ?? ""}{(extractionField.LocatorField != null ? "." + extractionField.LocatorField.Name : "")};" +
                                             $"{validationField.Formatter?.Name ?? ""};" +
                                             $"{validationField.ValidationRule?.Name ?? ""}{(validationField.ValidationRuleField != null ? "." + validationField.ValidationRuleField.Name : "")}");
                            }
                            else
                            {
                                // Five empty columns keep every row as wide as the header.
                                sbOut.Append(";;;;;");
                            }
                        }
                        sbOut.AppendLine();
                    }

                    // Overwrites any existing file at the chosen path.
                    File.WriteAllText(browser.SelectedLocation, sbOut.ToString());
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke("Error import types", "Error importing types: " + ex.Message);
            }

        }

        private void ExtrapolateSettings()
        {

        }

        /// <summary>
        /// Runs a test classification of TestFileName. It loads OCR results, optionally from
        /// existing recognition files, and wraps them in a one-document process with the first
        /// assignable type assigned. It extracts the fields the patterns need, then runs the
        /// classifier. Every path closes the progress window and the finally block clears the busy
        /// state.
        /// </summary>
        protected override void ProcessTestFile()
        {
            try
            {
                // A new token source for each run; finally disposes it.
                cts = new CancellationTokenSource();

                ConsoleProgress<ProgressMessage> progress = new ConsoleProgress<ProgressMessage>(data => SendMessage(data));

                // Suppress notifications in viewmodel
                IsBusy = true;

                // Loaded before the progress window is shown.
                List<OcrResult> ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

                //Show progress window
                InitializeProgressWindow(true, "Executing classification ...");

                WorkflowDocument doc = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
                // The OCR results are put on the first media item of the document.
                doc.Media[0].OcrResults = ocrResults;

                BaseDocumentProcess dp = new BaseDocumentProcess();
                dp.Attachments.Add(doc);
                // Requires at least one assignable document type in a new process.
                dp.CurrentAssignedDocumentTypes.Add(dp.AssignableDocumentTypes[0]);

                var startTime = DateTime.Now;
                // Extraction runs before classification and is counted in the timing.
                GenerateExtractionSettings(doc, progress, cts.Token);

                Classifier classifier = new Classifier(progress, 0, cts.Token);
                classifier.Execute(dp, Settings, new FieldPopulator());

                var endTime = DateTime.Now;

                //Close progress window
                progWindow.Dispatcher.Invoke(progWindow.Close);

                // Unload the databases in the case that the earlier queries had to load the database, otherwise the references will stay when the databases are loaded.
                DatabasesCollection.LocalDatabases.ForEach(p => (p as Brateria.Enterprise.Activities.Extraction.Settings.Databases.LocalDatabase).UnloadDatabase());

                //Handle document class and extraction result
                OcrResultHandler.StoreOcrResults(doc);

                // Rebuilds each assigned type's full path by following ParentId through all types.
                // Example: C under B under A gives [C,B,A], reversed to "A > B > C". A parent that
                // is not found makes First throw into the generic catch.
                List<DocumentType> docTypes = Settings.DocumentTypesAll;
                var sb = new StringBuilder();
                sb.AppendLine();

                foreach (var doctype in doc.DocumentTypes)
                {
                    var lst = new List<string> { doctype.Name };
                    var t = doctype;
                    while (t.ParentId != Guid.Empty)
                    {
                        t = docTypes.First(p => p.Id == t.ParentId);
                        lst.Add(t.Name);
                    }
                    lst.Reverse();
                    sb.AppendLine(string.Join(" > ", lst));
                }
                sb.AppendLine();

                if (doc.DocumentTypes != null)
                {
                    // Elapsed seconds are truncated to a whole number.
                    MessageHandler.SendPopupMessage.Invoke(Resources.Message_DocumentClassification_Title, string.Format(Resources.Message_DocumentClassification, sb, (int)(endTime - startTime).TotalSeconds));
                }
                else
                {
                    MessageHandler.SendPopupMessage.Invoke(Resources.Message_DocumentClassification_Title, string.Format(Resources.Message_DocumentNotClassified, (int)(endTime - startTime).TotalSeconds));
                }
            }
            catch (OperationCanceledException)
            {
                progWindow.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendMessage.Invoke("Task cancelled");
            }
            catch (AggregateException ex)
            {
                //Close progress window
                progWindow.Dispatcher.Invoke(progWindow.Close);

                // Cancellation wrapped in an AggregateException gets the same quiet message as a
                // direct cancel.
                if (ex.InnerException is OperationCanceledException)
                {
                    MessageHandler.SendMessage.Invoke("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError.Invoke(Resources.Message_Error_ProcessingDocument_Title, ex.Message);
                }
            }
            catch (Exception ex)
            {
                //Close progress window
                progWindow.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendPopupError.Invoke(Resources.Message_Error_ProcessingDocument_Title, ex.Message);
            }
            finally
            {
                cts.Dispose();
                IsBusy = false; // Resetting busy state after task is done
            }
        }

        /// <summary>
        /// Extrapolates extraction settings from the classification patterns.
        /// </summary>
        public void GenerateExtractionSettings(WorkflowDocument wfd, IProgress<ProgressMessage> progress, CancellationToken ct)
        {
            // Collects into one list the field names that each pattern adds.
            List<string> result = [];

            // Loop classification rules
            foreach (var pattern in Settings.Patterns)
                pattern.GetAllExtractionFields(result); // Stacks into result

            // Turns each collected name into a document-level extraction field.
            var aFlds = new ExtractionSettings();
            foreach (var r in result)
            {
                aFlds.ExtractionFields.Add(
                    new ExtractionField
                    {
                        FieldType = FieldTypes.Document,
                        Name = r,
                    });
            }
            // Gives every field an empty result entry on the document before the extractor runs.
            foreach (IExtractionField ef in aFlds.ExtractionFields)
            {
                wfd.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = ef });
            }

            // Uses the same progress and token as the classification, so cancelling stops both.
            var extractor = new Brateria.Enterprise.Activities.Extraction.Extractor(progress, 0, ct);
            extractor.ExtractFieldsDocument(null, wfd, aFlds, null);
        }

        /// <summary>
        /// The context menu always has exactly one entry, "ADD".
        /// </summary>
        public override void ComposeContextMenuTree()
        {
            //Add
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
        }
        /// <summary>
        /// Upper-cases the parameter, so the match ignores case; unknown parameters do nothing.
        /// </summary>
        protected override void RunContext(string param)
        {
            switch (param.ToUpper())
            {
                case "ADD":
                    AddDocType();
                    break;
            }
        }
        /// <summary>
        /// Numbers the new name from the top-level count plus one and keeps counting up until no
        /// type at any level has that name, ignoring case. Example: two top-level types and an
        /// existing "&lt;DocumentType3&gt;" give "&lt;DocumentType4&gt;".
        /// </summary>
        private void AddDocType()
        {
            var instanceNumber = Settings.DocumentTypes.Count + 1;
            string newName = "<DocumentType" + instanceNumber.ToString() + ">";
            List<DocumentType> docTypes = Settings.DocumentTypesAll;

            //avoid duplicate names
            while (docTypes.Any(p => p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
            {
                newName = "<DocumentType" + ++instanceNumber + ">";
            }

            // Only the view list is changed here; the collection handler inserts the type into
            // Settings.DocumentTypes at the same index.
            DocumentTypeVmList.Add(new ClassificationDocumentTypeTreeViewModel(this, new DocumentType(newName), this));

            // Empties the picker cache so the new name shows up.
            _documentTypesList?.Clear();
        }
    }
}
