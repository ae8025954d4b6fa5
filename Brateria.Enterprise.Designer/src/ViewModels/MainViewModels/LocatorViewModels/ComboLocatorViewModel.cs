/*
 * Edits a combo locator by moving entries between a computed list of candidate locators and an
 * observable list of assigned items that mirrors the locator's ComboItems. The assigned list is
 * copied from ComboItems the first time it is read, and each later add or remove on it is written
 * back to ComboItems through its CollectionChanged handler. The add and remove commands change
 * only the assigned list and then raise property changes, so the bound views re-read
 * AvailableList, which leaves out anything already assigned.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class ComboLocatorViewModel : BaseLocatorViewModel
    {
        private const string FolderName = "Locators";
        /// <summary>
        /// Filled lazily from Settings.ComboItems by the AssignedList getter.
        /// </summary>
        private RadObservableCollection<LocatorComboItem> _assignedList;
        private LocatorComboItem _selectedAvailable;
        /// <summary>
        /// Starts at 0 rather than -1, so before any selection the remove command is enabled
        /// whenever the assigned list has items.
        /// </summary>
        private int _selectedAssignedIndex;
        private DelegateCommand _addAssignedCommand;
        private DelegateCommand _removeAssignedCommand;
        public LocatorFilterViewModel LocatorFilterVm { get; set; }

        public ComboLocatorViewModel(BaseLocator item)
            : base(item)
        {
            LocatorFilterVm = new LocatorFilterViewModel(item);
            // Reading AssignedList here fills it from settings before the handler is attached, so
            // that first copy is not written back into ComboItems.
            AssignedList.CollectionChanged += AssignedList_CollectionChanged;
        }

        /// <summary>
        /// Only the first item of NewItems or OldItems is handled. Move and Replace actions throw,
        /// and Reset changes nothing in settings.
        /// </summary>
        private void AssignedList_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    // ComboItems follows the order of AssignedList. For example, an item appended
                    // as the fourth assigned entry gets index 3 and is inserted at position 3.
                    var indexNumber = AssignedList.IndexOf((LocatorComboItem)e.NewItems[0]);
                    // Removing before inserting keeps the item from appearing twice if ComboItems
                    // already held it.
                    Settings.ComboItems.Remove((LocatorComboItem)e.NewItems[0]);
                    Settings.ComboItems.Insert(indexNumber, (LocatorComboItem)e.NewItems[0]);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    Settings.ComboItems.Remove(e.OldItems[0] as LocatorComboItem);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new System.Exception("Unhandled AssignedList observablecollection action: " + e.Action.ToString());
            }
        }

        /// <summary>
        /// Null when the base Locator is not a ComboLocator.
        /// </summary>
        protected ComboLocator Settings { get { return Locator as ComboLocator; } }

        /// <summary>
        /// Rebuilt on every read. Locators with a single value add one entry with a null sub-item.
        /// Database, table, zone, invoice, trainable, function file, class and NLP locators add one
        /// entry per field. For example, a zone locator with fields A and B gives two entries.
        /// </summary>
        public List<LocatorComboItem> AvailableList
        {
            get
            {
                List<LocatorComboItem> availableList = new List<LocatorComboItem>();

                LocatorsCollection.FormatLocators.ForEach(p =>
                {
                    availableList.Add(new LocatorComboItem(p, null));
                });
                // Leaves out this locator by Id, so a combo locator cannot list itself.
                LocatorsCollection.ComboLocators.Where(p => p.Id != Locator.Id).ToList().ForEach(p =>
                {
                    availableList.Add(new LocatorComboItem(p, null));
                });
                LocatorsCollection.BarcodeLocators.ForEach(p =>
                {
                    availableList.Add(new LocatorComboItem(p, null));
                });
                LocatorsCollection.ScriptLocators.ForEach(p =>
                {
                    availableList.Add(new LocatorComboItem(p, null));
                });
                LocatorsCollection.PersonLocators.ForEach(p =>
                {
                    availableList.Add(new LocatorComboItem(p, null));
                });
                foreach (var item in LocatorsCollection.DatabaseLocators)
                {
                    foreach (var subItem in (item as DatabaseLocator).Fields)
                    {
                        availableList.Add(new LocatorComboItem(item, subItem));
                    }
                }
                foreach (var item in LocatorsCollection.TableLocators)
                {
                    foreach (var subItem in (item as TableLocator).TableLocatorFields)
                    {
                        availableList.Add(new LocatorComboItem(item, subItem));
                    }
                }
                foreach (var item in LocatorsCollection.ZoneLocators)
                {
                    foreach (var subItem in (item as ZoneLocator).Fields)
                    {
                        availableList.Add(new LocatorComboItem(item, subItem));
                    }
                }
                foreach (var item in LocatorsCollection.InvoiceLocators)
                {
                    foreach (var subItem in (item as InvoiceLocator).Fields)
                    {
                        availableList.Add(new LocatorComboItem(item, subItem));
                    }
                }
                foreach (var item in LocatorsCollection.TrainableLocators)
                {
                    foreach (var subItem in (item as TrainableLocator).Fields)
                    {
                        availableList.Add(new LocatorComboItem(item, subItem));
                    }
                }
                foreach (var item in LocatorsCollection.FunctionFileLocators)
                {
                    foreach (var subItem in (item as FunctionFileLocator).Fields)
                    {
                        availableList.Add(new LocatorComboItem(item, subItem));
                    }
                }
                foreach (var item in LocatorsCollection.ClassLocators)
                {
                    foreach (var subItem in (item as ClassLocator).Fields)
                    {
                        availableList.Add(new LocatorComboItem(item, subItem));
                    }
                }
                foreach (var item in LocatorsCollection.NlpLocators)
                {
                    foreach (var subItem in (item as NlpLocator).Fields)
                    {
                        availableList.Add(new LocatorComboItem(item, subItem));
                    }
                }
                // Matches on Description, not on reference, because every entry above is newly
                // constructed and would never equal an assigned instance. If a zone locator's
                // field A is assigned, only its B entry is left.
                Settings.ComboItems.ForEach(p =>
                {
                    availableList.RemoveAll(q => q.Description.Equals(p.Description));
                });
                // Sorted by Description, so the order does not follow the order of the locator
                // kinds above.
                return availableList.OrderBy(p => p.Description).ToList();
            }
        }

        public RadObservableCollection<LocatorComboItem> AssignedList
        {
            get
            {
                // Built only once. Later changes to Settings.ComboItems made elsewhere are not
                // picked up.
                if (_assignedList == null)
                {
                    _assignedList = new RadObservableCollection<LocatorComboItem>();
                    Settings.ComboItems.ForEach(p =>
                    {
                        _assignedList.Add(p);
                    });
                }
                return _assignedList;
            }
        }

        public LocatorComboItem SelectedAvailable
        {
            get
            {
                return _selectedAvailable;
            }
            set
            {
                // The equality check stops repeat notifications. Invalidating the command makes
                // the view check again whether Add is enabled.
                if (_selectedAvailable != value)
                {
                    _selectedAvailable = value;
                    OnPropertyChanged("SelectedAvailable");
                    AddAssignedCommand.InvalidateCanExecute();
                }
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
                if (_selectedAssignedIndex != value)
                {
                    // Changing the index makes the view check again whether Remove is enabled.
                    _selectedAssignedIndex = value;
                    OnPropertyChanged("SelectedAssignedIndex");
                    RemoveAssignedCommand.InvalidateCanExecute();
                }
            }
        }

        public DelegateCommand AddAssignedCommand
        {
            get
            {
                if (_addAssignedCommand == null)
                {
                    // Add is enabled only while an available entry is selected.
                    _addAssignedCommand = new DelegateCommand(p => AddAssignedActivity(), p => SelectedAvailable != null);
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
                    // Checks the index only for -1 and below, with no upper bound against the list
                    // count.
                    _removeAssignedCommand = new DelegateCommand(p => RemoveAssignedActivity(), p => SelectedAssignedIndex > -1 && AssignedList.Any());
                }
                return _removeAssignedCommand;
            }
        }

        /// <summary>
        /// Appending raises CollectionChanged, which places the item at the end of
        /// Settings.ComboItems. The property changes then refresh both lists.
        /// </summary>
        public void AddAssignedActivity()
        {
            if (SelectedAvailable == null)
            {
                return;
            }
            AssignedList.Add(SelectedAvailable);
            OnPropertyChanged("AssignedList");
            OnPropertyChanged("AvailableList");
            // AvailableList is read after the add, so the newly assigned description is already
            // excluded. The result is null when nothing is left, which disables Add.
            SelectedAvailable = AvailableList.FirstOrDefault();
        }

        /// <summary>
        /// Repeats the CanExecute guard because the method is public and can be called without
        /// going through the command.
        /// </summary>
        public void RemoveAssignedActivity()
        {
            if (SelectedAssignedIndex > -1 && AssignedList.Any())
            {
                // RemoveAt raises CollectionChanged, which removes the same item from
                // Settings.ComboItems. Refreshing AvailableList then shows the item as a candidate
                // again.
                AssignedList.RemoveAt(SelectedAssignedIndex);
                OnPropertyChanged("AssignedList");
                OnPropertyChanged("AvailableList");
            }
        }
    }
}
