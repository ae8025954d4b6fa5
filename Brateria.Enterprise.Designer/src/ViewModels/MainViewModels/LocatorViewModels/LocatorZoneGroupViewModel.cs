/*
 * Edits a group zone field that holds an ordered list of other fields' Ids, and runs a recognition
 * test on it. The editor has two lists. The available list comes from the shared fields list,
 * minus the group and its members. The assigned list writes its adds and removes back into
 * Field.FieldIds through a change handler. The add and remove actions move one item at a time
 * between the lists and refresh their command's enabled state.
 */
using System.Collections.Specialized;
using System.IO;

using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;

using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorZoneGroupViewModel : LocatorZoneItemViewModel
    {
        private readonly List<IZoneLocatorItem> _fieldsList;

        private RadObservableCollection<IZoneLocatorItem> _availableFieldsList;
        private RadObservableCollection<IZoneLocatorItem> _assignedFieldsList;
        private IZoneLocatorItem _selectedAvailable;
        private int _selectedAssignedIndex;

        private DelegateCommand _addAssignedCommand;
        private DelegateCommand _removeAssignedCommand;

        public LocatorZoneGroupViewModel(int imgWidth, int imgHeight, IZoneLocatorItem field, List<IZoneLocatorItem> fields, List<IZoneLocatorRegField> regFields, string srcFile, ZoneLocatorTemplateDialogViewModel parent)
            : base (imgWidth, imgHeight, field, fields, srcFile, parent)
        {
            Type = ZoneLocatorFieldTypes.Group;
            _fieldsList = fields;
        }

        public ZoneLocatorGroupField Field
        {
            get
            {
                return Settings as ZoneLocatorGroupField;
            }
        }

        /// <summary>
        /// Writes the value to each group item among the parent's selected items, so one edit
        /// applies to a multi-selection; this item changes only if it is itself selected.
        /// </summary>
        public string ConcatSeparator
        {
            get
            {
                return Field.ConcatSeparator;
            }
            set
            {
                foreach (LocatorZoneGroupViewModel item in parent.SelectedItems.Where(p => p is LocatorZoneGroupViewModel))
                {
                    if (item.Field.ConcatSeparator != value)
                    {
                        item.Field.ConcatSeparator = value;
                        item.OnPropertyChanged(nameof(ConcatSeparator));
                    }
                }
            }
        }

        public RadObservableCollection<IZoneLocatorItem> AvailableFieldsList
        {
            get
            {
                // Filled once with every shared field that is neither this group nor among its
                // Ids; after that it changes only through the add and remove actions.
                if (_availableFieldsList == null)
                {
                    _availableFieldsList = new RadObservableCollection<IZoneLocatorItem>();
                    foreach (var @field in _fieldsList.Where(p => p != Field && !Field.FieldIds.Any(q => q.Equals(p.Id))))
                    {
                        _availableFieldsList.Add(@field);
                    }
                }
                return _availableFieldsList;
            }
        }

        public RadObservableCollection<IZoneLocatorItem> AssignedFieldsList
        {
            get
            {
                if (_assignedFieldsList == null)
                {
                    _assignedFieldsList = new RadObservableCollection<IZoneLocatorItem>();
                    // The handler is attached before loading, so any events AddRange raises reach
                    // it; members come in the shared list's order, not in FieldIds order.
                    _assignedFieldsList.CollectionChanged += AssignedList_CollectionChanged;
                    _assignedFieldsList.AddRange(_fieldsList.Where(p => Field.FieldIds.Contains(p.Id)));
                }
                return _assignedFieldsList;
            }
        }

        /// <summary>
        /// Keeps FieldIds in the order of the assigned list, with each Id once: an added Id is
        /// removed if present, then inserted at the item's list index. For example, with FieldIds
        /// [A, B], adding C at the end gives index 2 and [A, B, C]. Reset leaves FieldIds alone;
        /// other actions throw.
        /// </summary>
        private void AssignedList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    int index = _assignedFieldsList.IndexOf(((IZoneLocatorItem)e.NewItems[0]));
                    Field.FieldIds.Remove(((IZoneLocatorItem)e.NewItems[0]).Id);
                    Field.FieldIds.Insert(index, ((IZoneLocatorItem)e.NewItems[0]).Id);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Field.FieldIds.Remove(((e.OldItems[0] as IZoneLocatorItem).Id));
                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception("Unhandled assigned fields observablecollection action: " + e.Action.ToString());
            }
        }

        public IZoneLocatorItem SelectedAvailable
        {
            get
            {
                return _selectedAvailable;
            }
            set
            {
                if (_selectedAvailable != value)
                {
                    _selectedAvailable = value;
                    OnPropertyChanged(nameof(SelectedAvailable));
                }

                // Runs even when the value is unchanged, so the add command is re-evaluated on
                // every selection.
                AddAssignedCommand.InvalidateCanExecute();
            }
        }

        public int SelectedAssignedIndex
        {
            get
            {
                return _selectedAssignedIndex;
            }
            set
            {
                // Each set notifies and re-evaluates the remove command; -1 means no assigned item
                // is selected.
                _selectedAssignedIndex = value;
                OnPropertyChanged(nameof(SelectedAssignedIndex));
                RemoveAssignedCommand.InvalidateCanExecute();
            }
        }

        public DelegateCommand AddAssignedCommand
        {
            get
            {
                if (_addAssignedCommand == null)
                {
                    _addAssignedCommand = new DelegateCommand((object p) =>
                    {
                        AddAssignedField();
                    }, (object p) =>
                    {
                        // Reads the available list through its field, so that list must already
                        // have been built.
                        return _availableFieldsList.Any() && SelectedAvailable != null;
                    });
                }

                return _addAssignedCommand;
            }
        }

        public DelegateCommand RemoveAssignedCommand
        {
            get
            {
                if (_removeAssignedCommand == null)
                {
                    _removeAssignedCommand = new DelegateCommand((object p) =>
                    {
                        RemoveAssignedDocumentType();
                    }, (object p) =>
                    {
                        return _assignedFieldsList != null && _assignedFieldsList.Any() && SelectedAssignedIndex != -1;
                    });
                }

                return _removeAssignedCommand;
            }
        }



        /// <summary>
        /// Adding to the assigned list puts the Id into FieldIds through the handler. When no
        /// available fields remain, SelectedAvailable keeps the moved field, but the command stays
        /// disabled because the list is empty.
        /// </summary>
        internal void AddAssignedField()
        {
            if (SelectedAvailable == null)
            {
                return;
            }

            _assignedFieldsList.Add(SelectedAvailable);
            AvailableFieldsList.Remove(SelectedAvailable);

            if (_availableFieldsList.Any())
            {
                SelectedAvailable = _availableFieldsList.First();
            }

            AddAssignedCommand.InvalidateCanExecute();
        }

        internal void RemoveAssignedDocumentType()
        {
            if (SelectedAssignedIndex > -1 && _assignedFieldsList.Any())
            {
                // The item goes back to the end of the available list, and its removal from the
                // assigned list drops its Id from FieldIds.
                _availableFieldsList.Add(_assignedFieldsList[_selectedAssignedIndex]);
                _assignedFieldsList.RemoveAt(SelectedAssignedIndex);
            }

            // Selection falls back to the first assigned item, or to -1 when none remain, which
            // disables the remove command.
            if (_assignedFieldsList.Any())
            {
                SelectedAssignedIndex = 0;
            }
            else
            {
                SelectedAssignedIndex = -1;
            }

            RemoveAssignedCommand.InvalidateCanExecute();
        }

        protected override void ShowTestResult()
        {
            base.ShowTestResult();
        }

        internal override void TestZone()
        {
            CancellationTokenSource cancellationTokenSource = new();
            try
            {
                // The group goes after its members, so Last() below reads the group's own result;
                // the assigned list must already exist.
                List<IZoneLocatorItem> fieldsList = _assignedFieldsList.ToList();
                fieldsList.Add(Field);

                ConsoleProgress<ProgressMessage> progessAsync = new(data => { SendMessage(data); });

                var eng = new ZoneEngineAbbyy(progessAsync, 0, cancellationTokenSource.Token);
                // Searches only page 1 of the current image, as one workflow document, with no
                // registration fields.
                eng.PerformZoneRecog(
                    new List<WorkflowDocument>([
                            new WorkflowDocument(Path.GetFileName(CurrentImage), CurrentImage) ]),
                        fieldsList, new List<IZoneLocatorRegField>(), null, null, new Region { SearchablePages = "1" }, 0);

                // Any failure, including missing results at Results[0][0], ends in the catch and
                // shows the exception message.
                MessageHandler.SendPopupMessage(Resources.Message_GroupZoneResult_Title, Resources.Message_GroupZoneResult + fieldsList.Last().Results[0][0].Value);
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(Resources.Message_GroupZoneResult_Title, Resources.Message_GroupZoneResult + ex.Message);
            }
        }
    }
}
