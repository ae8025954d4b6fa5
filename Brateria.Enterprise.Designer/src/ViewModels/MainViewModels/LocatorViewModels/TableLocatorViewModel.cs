/*
 * Edits a table locator's column fields and runs the locator on a test file to fill a grid of
 * results. Fields is a view-model collection that is rebuilt from TableLocator.TableLocatorFields
 * on every read. Adds and removes on that collection are mirrored back into the model by
 * Fields_CollectionChanged, which is how AddField, CopyField and RemoveField change the locator.
 * The context menu commands reach these methods through RunContext. ProcessTestFile executes the
 * locator and turns each field's results into one grid column, lining rows up by result index.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

using DelegateCommand = Telerik.Windows.Controls.DelegateCommand;
using MessageBox = System.Windows.MessageBox;
using FormatLocator = Brateria.Enterprise.Activities.Extraction.Settings.Locators.FormatLocator;
using OcrSettings = Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class TableLocatorViewModel : BaseLocatorViewModel
    {
        #region Private Fields

        /// <summary>
        /// Holds one view model per table field; Fields_CollectionChanged keeps TableLocatorFields
        /// in step with it.
        /// </summary>
        private RadObservableCollection<LocatorTableFieldViewModel> _fields;
        private LocatorTableFieldViewModel _selectedField;

        /// <summary>
        /// One header per field, built from the fields present when the view model is constructed.
        /// </summary>
        public List<GridHeader> GridHeaders;

        private RadObservableCollection<CEDataRow> _dataRows;

        #endregion

        #region Constructor

        public TableLocatorViewModel(BaseLocator locator)
            :base(locator)
        {
            GridHeaders = new List<GridHeader>();
            foreach (var locatorTableField in (Locator as TableLocator).TableLocatorFields)
            {
                GridHeaders.Add(new GridHeader(locatorTableField.Name, "Value"));
            }
        }
        #endregion

        public TableLocator TableLocator => Locator as TableLocator;

        /// <summary>
        /// Only the first item of an add or remove is handled. Reset is ignored so that the rebuild
        /// in the Fields getter does not touch the model. Any other action, such as Move or
        /// Replace, throws.
        /// </summary>
        private void Fields_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    TableLocator.TableLocatorFields.Add(((LocatorTableFieldViewModel)e.NewItems[0]).TableLocatorField);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    TableLocator.TableLocatorFields.Remove((e.OldItems[0] as LocatorTableFieldViewModel).TableLocatorField);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new System.Exception("Unhandled tablelocator fields observablecollection action: " + e.Action.ToString());
            }
            // The locator's displayed name is refreshed after every handled change.
            OnPropertyChanged("Name");
        }

        public RadObservableCollection<LocatorTableFieldViewModel> Fields
        {
            get
            {
                if (_fields == null)
                {
                    _fields = new RadObservableCollection<LocatorTableFieldViewModel>();
                    _fields.CollectionChanged += Fields_CollectionChanged;
                }

                // Notifications are suspended so the Clear and the Adds below are not forwarded by
                // Fields_CollectionChanged. Without this, every read of Fields would remove and
                // re-add fields in the model.
                _fields.SuspendNotifications();
                _fields.Clear();

                foreach (var tableField in TableLocator.TableLocatorFields)
                {
                    // The search only sees items added in this pass, so if two model fields share
                    // a name, ignoring case, the later one replaces the earlier one's view model.
                    var item = _fields.FirstOrDefault(p => p.Name.ToLower().Equals(tableField.Name.ToLower()));
                    if (item != null)
                    {
                        _fields.Remove(item);
                        _fields.Add(new LocatorTableFieldViewModel(tableField, TableLocator.TableLocatorFields, this));
                    }
                    else
                    {
                        _fields.Add(new LocatorTableFieldViewModel(tableField, TableLocator.TableLocatorFields, this));
                    }
                }
                _fields.ResumeNotifications();
                return _fields;
            }
        }

        public LocatorTableFieldViewModel SelectedField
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

        public ILocator SelectedLocatorTableStart
        {
            get => TableLocator.LocatorTableStart;
            set
            {
                if (TableLocator.LocatorTableStart != value)
                {
                    TableLocator.LocatorTableStart = value;
                    OnPropertyChanged(nameof(SelectedLocatorTableStart));
                }
            }
        }

        public ILocator SelectedLocatorTableEnd
        {
            get => TableLocator.LocatorTableEnd;
            set
            {
                if (TableLocator.LocatorTableEnd != value)
                {
                    TableLocator.LocatorTableEnd = value;
                    OnPropertyChanged(nameof(SelectedLocatorTableEnd));
                }
            }
        }

        public ILocator SelectedLocatorLineItemStart
        {
            get => TableLocator.LocatorLineItemStart;
            set
            {
                if (TableLocator.LocatorLineItemStart != value)
                {
                    TableLocator.LocatorLineItemStart = value;
                    OnPropertyChanged(nameof(SelectedLocatorLineItemStart));
                }
            }
        }

        public List<BaseLocator> LocatorsList => Enumerable.ToList(LocatorsCollection.FormatLocators.OrderBy(p => p.Name));

        #region Protected Methods
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(disposing);
            }
        }

        protected internal void AddField()
        {
            TableLocatorField newLocatorTableField = new TableLocatorField();
            int i = 1;
            newLocatorTableField.Id = Guid.NewGuid();
            newLocatorTableField.Name = "<New Field " + i.ToString() + ">";
            // Reading Fields here also makes sure _fields exists before the Add below. The loop
            // tries numbered names until no field has that name.
            while (Fields.Any(p => p.Name.Equals(newLocatorTableField.Name)))
            {
                newLocatorTableField.Name = "<New Field " + i++.ToString() + ">";
            }
            // Adding to _fields fires Fields_CollectionChanged, which adds the new field to
            // TableLocatorFields.
            _fields.Add(new LocatorTableFieldViewModel(newLocatorTableField, TableLocator.TableLocatorFields, this));
        }

        protected internal void CopyField()
        {
            if (SelectedField == null)
            {
                return;
            }
            // The clone gets a new Id below, so it is a separate field and not a second reference
            // to the selected one.
            TableLocatorField copyLocatorTableField = ObjectCopier.Clone<TableLocatorField>((TableLocatorField)SelectedField.TableLocatorField);
            int i = 1;
            string name = copyLocatorTableField.Name;
            // The clone still has the original name, so the loop runs at least once; for "Amount"
            // it yields "Amount - Copy1", then "Amount - Copy2" if that is taken.
            while (Fields.Any(p => p.Name.Equals(copyLocatorTableField.Name)))
            {
                copyLocatorTableField.Name = name + " - Copy" + i++.ToString();
            }
            copyLocatorTableField.Id = Guid.NewGuid();
            _fields.Add(new LocatorTableFieldViewModel(copyLocatorTableField, TableLocator.TableLocatorFields, this));
        }

        protected internal void RemoveField()
        {

            if (SelectedField != null)
            {
                MessageHandler.SendMessage("Field removed: " + SelectedField.Name);
                // Fields rebuilds its view models on every read, so SelectedField may not be an
                // item of _fields. The match is therefore made on the underlying model object,
                // with SelectedField used only when no item matches.
                var item = _fields.FirstOrDefault(p => ReferenceEquals(p.TableLocatorField, SelectedField.TableLocatorField)) ?? SelectedField;
                _fields.Remove(item);
            }

            // Lets bound views re-read Fields and see the rebuilt list.
            OnPropertyChanged(nameof(Fields));
        }
        #endregion

        public RadObservableCollection<CEDataRow> DataRows
        {
            get
            {
                if (_dataRows == null)
                {
                    _dataRows = new RadObservableCollection<CEDataRow>();
                }
                return _dataRows;
            }
        }

        protected override void ProcessTestFile()
        {
            var tokenSource = new CancellationTokenSource();
            try
            {
                var progress = new ConsoleProgress<ProgressMessage>(data =>
                                                                    {
                                                                        SendMessage(data);
                                                                    });


                // The OCR results are attached to the first media of a one-document workflow, and
                // the locator runs on that document.
                var ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);
                Stopwatch watch = new Stopwatch();
                var workflowDocument = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
                workflowDocument.Media[0].OcrResults = ocrResults;
                watch.Start();

                InitializeProgressWindow(true, "Executing locator ...");
                // Validation errors are joined into a single exception, which the general catch
                // below shows as an error popup.
                var res = Locator.Validate();
                if (res.Any())
                {
                    throw new Exception(string.Join(Environment.NewLine, res.Select(p => p.ErrString)));
                }
                Locator.Execute(null, new List<WorkflowDocument> { workflowDocument }, 0, progress, tokenSource.Token, false, ".*");
                // close progress window
                progWindow.Dispatcher.Invoke(progWindow.Close);

                watch.Stop();

                // Stores the OCR results after the run; UseExistingRecogFiles decides whether
                // stored results are loaded on the next run.
                OcrResultHandler.StoreOcrResults(workflowDocument);

                DataRows.Clear();

                // The first field sets the row count, and row i takes the i-th result of each
                // field in order. With no fields, First throws, and the general catch reports it.
                // Every field needs at least as many results as the first one.
                var resCount = TableLocator.TableLocatorFields.First().Results.Count();
                for (int i = 0; i < resCount; i++)
                {
                    var newRow = new CEDataRow();
                    foreach(var tableField in TableLocator.TableLocatorFields)
                    {
                        newRow.Values.Add(tableField.Results[i].Value);
                    }
                    DataRows.Add(newRow);
                }
                // Elapsed milliseconds are divided by 1000 to give seconds, for example 2500
                // becomes 2.5.
                MessageHandler.SendPopupMessage(Properties.Resources.Message_TestCompleted_Title, string.Format(Properties.Resources.Message_TestCompleted, watch.ElapsedMilliseconds / 1000.0f));
            }
            catch (AggregateException e)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                // A cancellation wrapped in an AggregateException is reported as a plain message;
                // any other failure shows the first inner exception's message.
                if (e.InnerExceptions.Any(p => p is OperationCanceledException))
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, e.InnerException.Message);
                }
            }
            catch (OperationCanceledException)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (Exception e)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, e.Message);
            }
            finally
            {
                tokenSource.Dispose();
                // Runs on success and on every caught error, so the busy state is always cleared.
                IsBusy = false;
            }
        }

        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();

            ContextMenuItems.Add(new ContextMenuItem("ADD", Properties.Resources.ContextMenu_Add, RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            // Remove and Copy are enabled only while a field is selected, which matches the null
            // checks in RemoveField and CopyField.
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Properties.Resources.ContextMenu_Remove, RunContextCommand, SelectedField != null, @"/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem("COPY", Properties.Resources.ContextMenu_Copy, RunContextCommand, SelectedField != null, @"/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
        }

        protected override void RunContext(string param)
        {
            // The greedy pattern drops everything from "FIELDS" to the last "{", so
            // "FIELDSxyz{Value}" becomes "{Value}". Global.RegexTimeout limits how long the match
            // can run.
            var command = System.Text.RegularExpressions.Regex.Replace(param, "FIELDS.*{", "{", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
            switch (command.ToUpper())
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

                default:
                    // Any parameter that is not one of the three command names is treated as a
                    // value to insert into a field.
                    base.AddValueToField(command);
                    break;
            }
        }
    }
}
