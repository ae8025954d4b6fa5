/*
 * Backs the designer's editor for a trainable locator. The constructor makes sure the locator has
 * its own training database in the project's Training folder, copied from a template beside the
 * executing assembly. The Fields collection is rebuilt from the locator's field list on every
 * read, and single adds and removes made on it are copied back into that list by a
 * CollectionChanged handler. Context menu keys go through RunContext to the add, remove and copy
 * methods. Test runs on one file or on the selected documents execute the locator and fill
 * DataList and Results with one row per document.
 */
using System;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Common.Interfaces;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings;
using System.Diagnostics;
using Telerik.Windows.Data;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common;
using System.ComponentModel;
using Brateria.Enterprise.Designer.Helper_Classes;
using System.IO;
using System.Reflection;
using Process = System.Diagnostics.Process;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class TrainableLocatorViewModel : BaseLocatorViewModel
    {
        private RadObservableCollection<LocatorTrainableFieldViewModel> _fields;
        private DataView _dataList;
        private LocatorTrainableFieldViewModel _selectedField;
        private List<BaseLocator> _locatorsTemplateList;

        private DelegateCommand _clearDbCommand;
        private DelegateCommand _editDbCommand;

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="locator">The locator to initialize class with.</param>
        public TrainableLocatorViewModel(BaseLocator locator) : base(locator)
        {
            // Builds the path <project>/Training/<locator Id>.mdb, the same file name that
            // LocatorId returns and EditDb opens.
            var trainingDb = Path.Combine(Global.LoadedProjectFolder, "Training", locator.Id.ToString() + ".mdb");
            if (!File.Exists(trainingDb))
            {
                // The folder is created first because File.Copy does not create missing
                // directories; CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.Combine(Global.LoadedProjectFolder, "Training"));
                // The copy happens only when the file is missing, so an existing training database
                // is never replaced.
                File.Copy(Path.Combine(GetAssemblyDirectory(), "Training", "Training.mdb"), trainingDb);
            }
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// The `as` cast yields null when Locator is not a TrainableLocator, and most members below
        /// dereference it without a check.
        /// </summary>
        public TrainableLocator TrainableLocator => Locator as TrainableLocator;

        public bool TrainingActivated
        {
            get => TrainableLocator.TrainingActivated;
            set
            {
                TrainableLocator.TrainingActivated = value;
                OnPropertyChanged(nameof(TrainingActivated));
            }
        }

        public string LocatorId
        {
            get => Locator.Id + ".mdb";
        }

        /// <summary>
        /// Mirrors edits of the view-model collection into TrainableLocator.Fields. Only the first
        /// item of NewItems or OldItems is used, so a multi-item change copies just one field.
        /// Reset only raises a notification, and Move or Replace throws.
        /// </summary>
        private void Fields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    TrainableLocator.Fields.Add(((LocatorTrainableFieldViewModel)e.NewItems[0]).LocatorField);
                    OnPropertyChanged(nameof(Name));
                    break;

                case NotifyCollectionChangedAction.Remove:
                    TrainableLocator.Fields.Remove((e.OldItems[0] as LocatorTrainableFieldViewModel).LocatorField);
                    OnPropertyChanged(nameof(Name));
                    break;

                case NotifyCollectionChangedAction.Reset:
                    OnPropertyChanged(nameof(Name));
                    break;

                default:
                    throw new Exception("Unhandled tablelocator fields observablecollection action: " + e.Action);
            }
        }


        /// <summary>
        /// Each read clears the collection and creates new view models from
        /// TrainableLocator.Fields. Objects taken from an earlier read, such as SelectedField, are
        /// therefore not the instances now in the collection.
        /// </summary>
        public RadObservableCollection<LocatorTrainableFieldViewModel> Fields
        {
            get
            {
                if (_fields == null)
                {
                    _fields = new RadObservableCollection<LocatorTrainableFieldViewModel>();
                    _fields.CollectionChanged += Fields_CollectionChanged;
                }
                // Notifications are suspended so the Clear and Add calls below are not passed
                // through Fields_CollectionChanged into TrainableLocator.Fields, the list this
                // loop is enumerating.
                _fields.SuspendNotifications();
                _fields.Clear();
                foreach (var locatorField in TrainableLocator.Fields)
                {
                    // Names are compared without case. The collection was just cleared, so a match
                    // can only be an earlier field of this loop, and the later of two same-named
                    // fields replaces it. For example, "Total" then "TOTAL" leaves one view model,
                    // for "TOTAL".
                    var @field = _fields.FirstOrDefault(p => p.Name.ToLower().Equals(locatorField.Name.ToLower()));
                    if (@field != null)
                    {
                        _fields.Remove(@field);
                        _fields.Add(new LocatorTrainableFieldViewModel(locatorField, TrainableLocator.Fields, this));
                    }
                    else
                    {
                        _fields.Add(new LocatorTrainableFieldViewModel(locatorField, TrainableLocator.Fields, this));
                    }
                }
                _fields.ResumeNotifications();

                return _fields;
            }
        }

        public DataView DataList
        {
            get => _dataList;
            set
            {
                _dataList = value;
                OnPropertyChanged(nameof(DataList));
            }
        }

        public LocatorTrainableFieldViewModel SelectedField
        {
            get => _selectedField;
            set
            {
                if (_selectedField != value)
                {
                    _selectedField = value;
                    OnPropertyChanged(nameof(SelectedField));
                }
            }
        }

        public string TemplateField
        {
            get => TrainableLocator.FieldTemplateId;
            set
            {
                if (TrainableLocator.FieldTemplateId != value)
                {
                    TrainableLocator.FieldTemplateId = value;
                    OnPropertyChanged(nameof(TemplateField));
                }
            }
        }

        public ILocator SelectedLocatorTemplate
        {
            get => TrainableLocator.LocatorTemplate;
            set
            {
                if (TrainableLocator.LocatorTemplate != value)
                {
                    TrainableLocator.LocatorTemplate = value;
                    OnPropertyChanged(nameof(SelectedLocatorTemplate));
                }
            }
        }

        /// <summary>
        /// Built once and cached, so later changes to LocatorsCollection are not seen. Index 0 is
        /// an unsaved FormatLocator placeholder meaning the extraction field serves as template ID.
        /// </summary>
        public List<BaseLocator> LocatorsTemplateList
        {
            get
            {
                if (_locatorsTemplateList == null)
                {
                    _locatorsTemplateList = LocatorsCollection.FormatLocators.Union(LocatorsCollection.ComboLocators).OrderBy(p => p.Name).ToList();
                    _locatorsTemplateList.Insert(0, new FormatLocator() { Name = "<Use extraction field as template ID>" });
                }
                return _locatorsTemplateList;
            }
        }

        /// <summary>
        /// Unlike LocatorsTemplateList, this is recomputed on every read and has no placeholder
        /// entry.
        /// </summary>
        public List<BaseLocator> LocatorsList
        {
            get => LocatorsCollection.FormatLocators.Union(LocatorsCollection.ComboLocators).OrderBy(p => p.Name).ToList();
        }

        /// <summary>
        /// Holds one inner list per processed document. Each inner list has one entry per field, in
        /// field order, followed by an Alternative whose Value is the document path.
        /// </summary>
        public List<List<IAlternative>> Results { get; set; }

        public DelegateCommand ClearDbCommand
        {
            get
            {
                if (_clearDbCommand == null)
                {
                    _clearDbCommand = new DelegateCommand(p => ClearDb(), p => true);
                }
                return _clearDbCommand;
            }
        }

        public DelegateCommand EditDbCommand
        {
            get
            {
                if (_editDbCommand == null)
                {
                    _editDbCommand = new DelegateCommand(p => EditDb(), p => true);
                }
                return _editDbCommand;
            }
        }

        private void ClearDb()
        {
        }

        /// <summary>
        /// Opens the locator's training database with whatever program the operating system
        /// associates with .mdb files. If the file is absent, an error popup is shown.
        /// </summary>
        private void EditDb()
        {
            var databasePath = Path.Combine(Global.LoadedProjectFolder, "Training", Locator.Id + ".mdb");
            if (!string.IsNullOrWhiteSpace(databasePath) && File.Exists(databasePath))
            {
                var startInfo = new ProcessStartInfo()
                {
                    FileName = databasePath,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            else
            {
                MessageHandler.SendPopupError(Resources.Message_TrainingDatabase_Title, Resources.Message_Error_TrainingDatabaseNotFound);
            }
        }
        #endregion

        #region Functions
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);

            }
        }

        /// <summary>
        /// Picks the first free name by a case-sensitive comparison. i starts at 1, so if "&lt;New
        /// Field 1&gt;" is taken the loop sets it once more before trying 2. For example, with 1
        /// and 2 taken: 1, 1, 2, 3.
        /// </summary>
        protected internal void AddField()
        {
            TrainableLocatorField field = new TrainableLocatorField();

            var i = 1;
            field.Id = Guid.NewGuid();
            field.Name = "<New Field " + 1 + ">";
            // Each call to Fields rebuilds the collection, which also makes sure _fields exists
            // before the Add below.
            while (Fields.Any(p => p.Name.Equals(field.Name)))
            {
                field.Name = "<New Field " + (i++) + ">";
            }
            // Adding to _fields fires Fields_CollectionChanged, which is what puts the new field
            // into TrainableLocator.Fields.
            _fields.Add(new LocatorTrainableFieldViewModel(field, TrainableLocator.Fields, this));
        }

        /// <summary>
        /// Copies the selected field and gives the copy a new Id. The name gets " - Copy" and a
        /// counter only while it clashes. For example, "Total" becomes "Total - Copy1", or "Total -
        /// Copy2" if that is taken.
        /// </summary>
        protected internal void CopyField()
        {
            if (SelectedField == null) return;

            var field = ObjectCopier.Clone(SelectedField.LocatorField as TrainableLocatorField);
            var i = 1;
            var copy = field.Name;
            while (Fields.Any(p => p.Name.Equals(field.Name)))
            {
                field.Name = copy + " - Copy" + (i++);
            }
            field.Id = Guid.NewGuid();
            _fields.Add(new LocatorTrainableFieldViewModel(field, TrainableLocator.Fields, this));
        }

        /// <summary>
        /// Removing from _fields updates TrainableLocator.Fields through the change handler. The
        /// Fields notification makes bindings read Fields again, which rebuilds it.
        /// </summary>
        protected internal void RemoveField()
        {
            if (SelectedField != null)
            {
                MessageHandler.SendMessage("Field removed: " + SelectedField.Name);
                _fields.Remove(SelectedField);
            }

            OnPropertyChanged(nameof(Fields));
        }

        /// <summary>
        /// Runs the locator on TestFileName alone. Each catch closes the progress window and
        /// reports the error, and the finally block resets IsBusy however the run ends.
        /// </summary>
        protected override void ProcessTestFile()
        {
            //create a cancellation source
            var cts = new CancellationTokenSource();

            try
            {
                // Progress reports are forwarded to SendMessage, and the reporter is also stored
                // in the base class field.
                ConsoleProgress<ProgressMessage> progress = new ConsoleProgress<ProgressMessage>((data) => SendMessage(data));
                base.progress = progress;
                var ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

                var watch = new Stopwatch();
                var document = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
                // The loaded OCR results are attached to the document's first media before the
                // locator runs.
                document.Media[0].OcrResults = ocrResults;
                
                watch.Start();

                InitializeProgressWindow(true, "Executing locator ...");

                // Validation errors are joined into one exception. The general catch below shows
                // it as a processing popup, so the locator is never executed.
                var validationResult = Locator.Validate();
                if (validationResult.Any())
                {
                    throw new Exception(string.Join(Environment.NewLine, validationResult.Select(p => p.ErrString)));
                }

                Locator.Execute(null, new List<WorkflowDocument> { document }, 0, progress, cts.Token);

                progWindow.Dispatcher.Invoke(progWindow.Close);
                watch.Stop();

                OcrResultHandler.StoreOcrResults(document);

                // Results is replaced on every run, so it holds data from this file only.
                Results = new List<List<IAlternative>>();
                if (TrainableLocator.Fields?.Any() == true)
                {
                    // The columns are "Filename" followed by one per field name.
                    // DataColumnCollection refuses duplicate names, so two fields with the same
                    // name make this throw, and the error popup is shown.
                    var dt = new DataTable();
                    dt.Columns.Add(new DataColumn("Filename"));
                    TrainableLocator.Fields.ForEach(p => dt.Columns.Add(new DataColumn(p.Name)));

                    var r = dt.NewRow();
                    r[0] = Path.GetFileName(TestFileName);
                    Results.Add(new List<IAlternative>());

                    for (var i = 0; i < TrainableLocator.Fields.Count; i++)
                    {
                        // The cell shows every result joined with "; ", but Results keeps only the
                        // first alternative of each field, or null when it found nothing, so
                        // positions match Fields. The file path is always the
                        // last entry.
                        r[i + 1] = string.Join("; ", TrainableLocator.Fields[i].Results.Select(p => p.Value));
                        if (TrainableLocator.Fields[i].Results.Count > 0)
                        {
                            Results.Last().Add(TrainableLocator.Fields[i].Results.First());
                        }
                        else
                        {
                            Results.Last().Add(null);
                        }
                    }
                    dt.Rows.Add(r);
                    Results.Last().Add(new Alternative { Value = TestFileName });

                    // Setting DataList raises PropertyChanged, which lets bound views show the new
                    // table.
                    DataList = dt.DefaultView;
                }
                else
                {
                    DataList = null;
                }
                // The elapsed time is shown in seconds, for example 2500 ms as 2.5.
                MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title, string.Format(Resources.Message_TestCompleted, watch.ElapsedMilliseconds / 1000f));
            }
            catch (AggregateException aex)
            {
                progWindow.Dispatcher.Invoke(progWindow.Close);
                if (aex.InnerExceptions.Any(p => p is OperationCanceledException))
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, aex.InnerException.Message);
                }
            }
            catch (OperationCanceledException)
            {
                progWindow.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (Exception ex)
            {
                progWindow.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            finally
            {
                cts.Dispose();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs the locator on every document selected in TestDocumentsViewModel, reporting 1-based
        /// progress such as 3 of 10. Unlike the single-file test, no validation or catch is done
        /// here, and the result is always null.
        /// </summary>
        protected override string ProcessLocatorMulti(IProgress<ProgressMessage> progress)
        {
            if (TrainableLocator.Fields?.Any() == true)
            {
                var dt = new DataTable();
                dt.Columns.Add(new DataColumn("Filename"));
                TrainableLocator.Fields.ForEach(p => dt.Columns.Add(new DataColumn(p.Name)));

                var selectedDocs = TestDocumentsViewModel.Instance.Documents.Where(p => p.IsSelected).ToList();

                var i = 0;
                Results = new List<List<IAlternative>>();
                var count = selectedDocs.Count();
                foreach (var doc in selectedDocs)
                {
                    i++;

                    progWindow.UpdateProgress(string.Format(Resources.LocatorView_ProcessingDocument, i, count, doc.Name), i, count);

                    var ocrResults = OcrResultHandler.LoadOcrResults(doc.FullName, UseExistingRecogFiles);
                    var document = new WorkflowDocument(Path.GetFileName(doc.FullName), doc.FullName);
                    document.Media[0].OcrResults = ocrResults;
                    // cts here is the inherited field, not a local source.
                    Locator.Execute(null, new List<WorkflowDocument> { document }, 0, progress, cts.Token);

                    OcrResultHandler.StoreOcrResults(document);

                    Results.Add(new List<IAlternative>());
                    var fields = ((TrainableLocator)Locator).Fields;
                    var r = dt.NewRow();
                    r[0] = doc.Name;

                    for (var fp = 0; fp < fields.Count; fp++)
                    {
                        // Unlike the single-file test, a cell shows only the first result, or
                        // stays null when the field found nothing.
                        r[fp + 1] = fields[fp].Results.FirstOrDefault()?.Value;
                        // FirstOrDefault gives null when a field has no results, so positions
                        // still line up with the fields.
                        Results.Last().Add(ObjectCopier.Clone(fields[fp].Results.FirstOrDefault() as Alternative));
                    }
                    Results.Last().Add(new Alternative { Value = doc.FullName });
                    dt.Rows.Add(r);
                }

                DataList = dt.DefaultView;
            }
            else
            {
                DataList = null;
            }
            return null;
        }

        /// <summary>
        /// Turns the executing assembly's Location into a file path by unescaping it through
        /// UriBuilder, then returns its folder. The constructor looks for the Training template
        /// there.
        /// </summary>
        public string GetAssemblyDirectory()
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }
        #endregion
        #region Context Menu
        /// <summary>
        /// The item keys ADD, REMOVE and COPY are what RunContext switches on. Remove and Copy are
        /// enabled only while a field is selected.
        /// </summary>
        public override void ComposeContextMenu()
        {
            base.ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedField != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, SelectedField != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
        }

        protected override void RunContext(string param)
        {
            // The greedy pattern replaces everything from the first "FIELDS" up to the last "{"
            // with "{". For example, "FIELDS.Name{x}" becomes "{x}". The match is case-sensitive
            // and is applied before ToUpper, and a run longer than Global.RegexTimeout
            // milliseconds throws.
            var par = Regex.Replace(param, "FIELDS.*{", "{", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
            switch (par.ToUpper())
            {
                case "ADD":
                    AddField();
                    break;

                case "REMOVE":
                    RemoveField();
                    break;

                case "COPY":
                    CopyField();
                    break;

                // Any other key, after that rewrite, is passed as a value to add to a field.
                default:
                    base.AddValueToField(par);
                    break;
            }
        }
        #endregion
    }
}
