/*
 * Edits the date-formatter settings: year limits, round-up year, output format, ambiguity rule, an
 * optional dictionary, and an ordered list of accepted DateFormats. The accepted formats appear as
 * two collections: AssignedList mirrors Settings.DateFormatsList, and AvailableList holds every
 * other enum value sorted by name. Both getters rebuild their collection from the settings on each
 * read. AddAssigned and RemoveAssigned edit Settings.DateFormatsList directly, then raise change
 * notifications so bound views re-read both lists. The selected indexes decide whether the add and
 * remove commands can execute.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;

public class FieldFormatterDateViewModel : FieldFormatterBaseViewModel
{
    private Telerik.Windows.Data.RadObservableCollection<DateFormats> _availableList;
    /// <summary>
    /// Backing field for AssignedList; it stays null until that getter first runs, which the remove
    /// command's predicate checks for.
    /// </summary>
    public Telerik.Windows.Data.RadObservableCollection<DateFormats> assignedList;
    private int _selectedAssignedIndex;
    private int _selectedAvailableIndex;

    private List<BaseDataset> _dictionariesList;

    public FieldFormatterDateViewModel(FieldFormatterBase item) : base(item)
    {
        // Reading AssignedList here creates and fills the collection before the handler is
        // attached, so that initial fill never reaches the handler.
        AssignedList.CollectionChanged += AssignedList_CollectionChanged;
    }

    /// <summary>
    /// Copies edits made directly on the bound collection back into Settings.DateFormatsList at the
    /// same positions, keeping both in the same order.
    /// </summary>
    void AssignedList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                int destinationIndex = e.NewStartingIndex;
                // Only the first new item is inserted at the reported starting index.
                Settings.DateFormatsList.Insert(destinationIndex, (DateFormats)e.NewItems[0]);
                break;

            case NotifyCollectionChangedAction.Remove:
                Settings.DateFormatsList.RemoveAt(e.OldStartingIndex);
                break;

            // Reset is ignored, since a cleared or bulk-refilled collection reports no item
            // positions to copy back.
            case NotifyCollectionChangedAction.Reset:
                break;

            default:
                // Any other action, such as Move or Replace, throws here.
                throw new Exception("Unhandled dateformats observablecollection action: " + e.Action.ToString());
        }
    }

    public FieldFormatterDate Settings
    {
        get
        {
            return Item is FieldFormatterDate dt ? dt : null;
        }
    }

    #region Data

    public int MinYear
    {
        get { return Settings.MinYear; }
        // These setters store and notify even when the value is unchanged, unlike the
        // compare-first setters elsewhere in these view models.
        set
        {
            Settings.MinYear = value;
            OnPropertyChanged(nameof(MinYear));
        }
    }

    public int MaxYear
    {
        get { return Settings.MaxYear; }
        set
        {
            Settings.MaxYear = value;
            OnPropertyChanged(nameof(MaxYear));
        }
    }

    public int RoundUpYear
    {
        get { return Settings.RoundUpYear; }
        set
        {
            Settings.RoundUpYear = value;
            OnPropertyChanged(nameof(RoundUpYear));
        }
    }

    public string OutputFormat
    {
        get { return Settings.OutputFormat; }
        set
        {
            Settings.OutputFormat = value;
            OnPropertyChanged(nameof(OutputFormat));
        }
    }

    public AmbiguousDateLogic AmbiguousDateLogic
    {
        get { return Settings.AmbiguousDateLogic; }
        set
        {
            Settings.AmbiguousDateLogic = value;
            OnPropertyChanged(nameof(AmbiguousDateLogic));
        }
    }

    public Telerik.Windows.Data.RadObservableCollection<DateFormats> AvailableList
    {
        get
        {
            // Takes every DateFormats value not already assigned and orders it alphabetically by
            // name rather than by numeric value.
            var tempAssignedList = Enum.GetValues(typeof(DateFormats)).Cast<DateFormats>().Except(Settings.DateFormatsList).OrderBy(p => p.ToString()).ToList();
            _availableList ??= [];
            // Clearing and refilling under suspended notifications keeps the same collection
            // instance, so bindings stay attached while the contents are replaced.
            _availableList.SuspendNotifications();
            _availableList.Clear();
            _availableList.AddRange(tempAssignedList);
            _availableList.ResumeNotifications();
            return _availableList;
        }
    }

    public Telerik.Windows.Data.RadObservableCollection<DateFormats> AssignedList
    {
        get
        {
            assignedList ??= [];
            assignedList.SuspendNotifications();
            assignedList.Clear();
            // Keeps the settings order, unlike AvailableList, so indexes here match indexes in
            // Settings.DateFormatsList.
            assignedList.AddRange(Settings.DateFormatsList);
            assignedList.ResumeNotifications();
            return assignedList;
        }
    }

    public int SelectedAssignedIndex
    {
        get { return _selectedAssignedIndex; }
        set
        {
            if (_selectedAssignedIndex != value)
            {
                _selectedAssignedIndex = value;
                OnPropertyChanged(nameof(SelectedAssignedIndex));
            }
            // Invalidated on every write, even when the index is unchanged, so the remove
            // command's state is refreshed on each selection change.
            RemoveAssignedCommand.InvalidateCanExecute();
        }
    }

    public int SelectedAvailableIndex
    {
        get { return _selectedAvailableIndex; }
        set
        {
            if (_selectedAvailableIndex != value)
            {
                _selectedAvailableIndex = value;
                OnPropertyChanged(nameof(SelectedAvailableIndex));
            }
            AddAssignedCommand.InvalidateCanExecute();
        }
    }

    public BaseDataset SelectedDictionary
    {
        get
        {
            // A formatter without a dictionary shows the "<None>" placeholder that
            // DictionariesList inserts at index 0.
            if (Settings.Dictionary == null)
            {
                return DictionariesList.First();
            }
            else
            {
                return Settings.Dictionary;
            }
        }
        set
        {
            if (Settings.Dictionary != value)
            {
                // Choosing the placeholder clears the dictionary. A chosen dataset that is not a
                // Dictionary is also stored as null.
                if (value.Name.Equals("<None>"))
                {
                    Settings.Dictionary = null;
                }
                else
                {
                    Settings.Dictionary = value is Activities.Extraction.Settings.Databases.Dictionary dict ? dict : null;
                }

                OnPropertyChanged(nameof(SelectedDictionary));
            }
        }
    }

    public List<BaseDataset> DictionariesList
    {
        get
        {
            if (_dictionariesList == null)
            {
                // Built once from DatabasesCollection.Dictionaries and then cached for the life of
                // this view model.
                _dictionariesList = [.. DatabasesCollection.Dictionaries];
                _dictionariesList.Insert(0, new Activities.Extraction.Settings.Databases.Dictionary() { Name = "<None>" });
            }

            return _dictionariesList;
        }
    }

    Telerik.Windows.Controls.DelegateCommand _addAssignedCommand;
    public Telerik.Windows.Controls.DelegateCommand AddAssignedCommand => _addAssignedCommand ??
        (
        _addAssignedCommand = new Telerik.Windows.Controls.DelegateCommand(p =>
        {
            AddAssigned();
        },
        p =>
        {
            // Uses the collection that AvailableList fills, together with a non-negative
            // selection.
            return _availableList.Any() && SelectedAvailableIndex > -1;
        })
        );

    Telerik.Windows.Controls.DelegateCommand _removeAssignedCommand;
    public Telerik.Windows.Controls.DelegateCommand RemoveAssignedCommand => _removeAssignedCommand ??
        (_removeAssignedCommand = new Telerik.Windows.Controls.DelegateCommand(p =>
        {
            RemoveAssigned();
        },
        p =>
        {
            return assignedList != null && assignedList.Any() && SelectedAssignedIndex != -1;
        })
        );

    public IEnumerable<KeyValuePair<string, string>> AmbiguousDateLogicList => EnumHelper.GetAllValuesAndDescriptions<AmbiguousDateLogic>();

    /// <summary>
    /// Same computation as AvailableList, but returned as a new plain list on each read.
    /// </summary>
    public List<DateFormats> AvailableFormatsList => [.. Enum.GetValues(typeof(DateFormats)).Cast<DateFormats>().Except(Settings.DateFormatsList).OrderBy(p => p.ToString())];

    #endregion Data

    #region Methods

    internal void AddAssigned()
    {
        if (SelectedAvailableIndex == -1)
        {
            return;
        }

        // Appends to the end of the assigned order, taking the item at the selected index of the
        // cached available collection.
        Settings.DateFormatsList.Add(_availableList[SelectedAvailableIndex]);

        // Notifying both names makes the view re-read the getters, which rebuild the two
        // collections from the updated settings.
        OnPropertyChanged("AssignedList");
        OnPropertyChanged("AvailableList");

        if (_availableList.Any())
        {
            SelectedAvailableIndex = 0;
        }
        else
        {
            SelectedAvailableIndex = 0;
        }

        AddAssignedCommand.InvalidateCanExecute();
    }

    internal void RemoveAssigned()
    {
        // Removes by index from the settings list; this matches AssignedList because that
        // collection is rebuilt in settings order.
        if (SelectedAssignedIndex > -1 && Settings.DateFormatsList.Any())
        {
            Settings.DateFormatsList.RemoveAt(SelectedAssignedIndex);
        }

        // Selection moves back to the first remaining format when any are left.
        if (Settings.DateFormatsList.Any())
        {
            SelectedAssignedIndex = 0;
        }

        OnPropertyChanged("AssignedList");
        OnPropertyChanged("AvailableList");

        RemoveAssignedCommand.InvalidateCanExecute();
    }

    #endregion Methods
}
