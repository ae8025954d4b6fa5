/*
 * Lets the user choose which document types an activity accepts and whether a script condition
 * filters it, writing each change straight into the activity container. The constructor collects
 * candidate types from classification activities related to this activity. AvailableList and
 * AssignedList then rebuild their collections from that set and the container's
 * AssignedDocumentTypeIds on every read. Edits go through _assignedList, whose CollectionChanged
 * handler copies each add or remove into AssignedDocumentTypeIds. The view is then told to re-read
 * AvailableList. Both lists must be read once before the add and remove commands run, because
 * their backing collections are created only by those getters.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Settings.ActivityConditions;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ActivityConditionsViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs;

public sealed class DocumentTypesDialogViewModel : TreeViewItemViewModel
{
    #region Private Fields

    internal readonly Workflow workflow;

    private readonly ActivityContainer _activityContainer;

    private RadObservableCollection<DocumentType> _availableList;
    private RadObservableCollection<DocumentType> _assignedList;

    private DocumentType _selectedAvailable;
    private Int32 _selectedAssignedIndex;

    #endregion

    #region Constructors

    /// <summary>
    /// Leaves workflow and the activity container null; members that read the container need the
    /// two-argument constructor.
    /// </summary>
    public DocumentTypesDialogViewModel() : base(null)
    {

    }

    public DocumentTypesDialogViewModel(Workflow workflow, ActivityContainer activityContainer) : base(null)
    {
        this.workflow = workflow;        
        _activityContainer = activityContainer;

        GenerateFieldsCollection();
        RefreshConditionScriptVm();
    }

    #endregion

    #region Public Properties

    public String Header => $"{_activityContainer.Name} - Document Filtering";

    public ActivityConditionTypeScriptViewModel ActivityConditionVm { get; set; }

    public Boolean IsEnableScriptFilter
    {
        get
        {
            Boolean retVal = ((_activityContainer.ActivityConditionSettings as ActivityConditionSettings)
                    .ActivityConditionType ==
                               ActivityConditionTypes.Script);
            return retVal;
        }
        set
        {
            bool current = ((_activityContainer.ActivityConditionSettings as ActivityConditionSettings).ActivityConditionType == ActivityConditionTypes.Script);

            // Acts only on a real change. Switching off sets the type to None rather than to any
            // earlier type, and RefreshConditionScriptVm then builds or drops the script editor to
            // match.
            if (current != value)
            {
                if (value)
                {
                    (_activityContainer.ActivityConditionSettings as ActivityConditionSettings)
                        .SetActivityConditionType(ActivityConditionTypes.Script);
                }
                else
                {
                    (_activityContainer.ActivityConditionSettings as ActivityConditionSettings)
                        .SetActivityConditionType(ActivityConditionTypes.None);
                }

                RefreshConditionScriptVm();
                OnPropertyChanged(nameof(IsEnableScriptFilter));
            }
        }
    }

    public Boolean IsEnableAssignedDocumentTypes
    {
        get
        {
            return _activityContainer.IsEnableAssignedDocumentTypes;
        }
        set
        {
            if (_activityContainer.IsEnableAssignedDocumentTypes != value)
            {
                _activityContainer.IsEnableAssignedDocumentTypes = value;
                OnPropertyChanged(nameof(IsEnableAssignedDocumentTypes));
                // Also raised because the visibility is derived from the same flag.
                OnPropertyChanged("AssignedDocumentTypesVisibility");
            }
        }
    }

    public Visibility AssignedDocumentTypesVisibility
    {
        get
        {
            if (_activityContainer.IsEnableAssignedDocumentTypes == false)
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }
    }

    private List<DocumentType> AllTypes { get; set; }

    public RadObservableCollection<DocumentType> AvailableList
    {
        get
        {
            // The same instance is kept and refilled on each read, so bindings stay attached, and
            // suspending notifications turns the refill into one update. For example, with
            // AllTypes A, B, C and assigned Ids [B], the list becomes A, C, sorted by name.
            _availableList ??= [];

            _availableList.SuspendNotifications();
            _availableList.Clear();

            new List<DocumentType>
            (
               AllTypes.Where(p => _activityContainer.AssignedDocumentTypeIds.Any(q => q.Equals(p.Id)) == false)
                    .OrderBy(p => p.Name.ToString())
            )
            .ForEach(p => _availableList.Add(p));

            _availableList.ResumeNotifications();

            return _availableList;
        }
    }

    public RadObservableCollection<DocumentType> AssignedList
    {
        get
        {
            if (_assignedList == null)
            {
                _assignedList = new RadObservableCollection<DocumentType>();
                // Attached once, when the collection is first created, so each edit is copied to
                // the container once.
                _assignedList.CollectionChanged += AssignedList_CollectionChanged;
            }

            _assignedList.SuspendNotifications();
            _assignedList.Clear();

            // Refills in AllTypes order (by FullDescription), not in the order of
            // AssignedDocumentTypeIds. An assigned Id with no matching type is not shown but stays
            // in the container. The refill runs with notifications suspended and the handler
            // ignores Reset, so rebuilding does not rewrite the Ids.
            _assignedList.AddRange(AllTypes.Where(p => p != null && _activityContainer.AssignedDocumentTypeIds.Any(q => q.Equals(p.Id))));

            _assignedList.ResumeNotifications();

            return _assignedList;
        }
    }

    #endregion

    #region Other Code

    private void RefreshConditionScriptVm()
    {
        if ((_activityContainer.ActivityConditionSettings as ActivityConditionSettings).ActivityConditionType == ActivityConditionTypes.Script)
        {
            ActivityConditionVm = new ActivityConditionTypeScriptViewModel(this, (_activityContainer.ActivityConditionSettings as ActivityConditionSettings).ActivityConditionTypeObject as ActivityConditionTypeScript); 
        }
        else
        {
            ActivityConditionVm = null;
        }
        
        OnPropertyChanged(nameof(ActivityConditionVm));
    }

    private void GenerateFieldsCollection()
    {
        // Candidates are non-default classification activities. Only those for which
        // workflow.HasEndPointActivity(candidate, this container) is true are kept, and the
        // Contains check skips a settings object that was already collected.
        List<IActivityContainer> activityContainers = workflow.Activities.Where(p => p.ActivityType == ActivityTypes.Classification && p.ActivitySettings.IsDefault == false).ToList();
        List<ClassificationSettings> settingsCollection = new List<ClassificationSettings>();

        foreach (IActivityContainer activityContainer in activityContainers)
        {
            if (workflow.HasEndPointActivity(activityContainer, _activityContainer) && settingsCollection.Contains(activityContainer.ActivitySettings) == false)
            {
                settingsCollection.Add(activityContainer.ActivitySettings as ClassificationSettings);
            }
        }

        List<DocumentType> availableTypes = new List<DocumentType>();

        foreach (ClassificationSettings classification in settingsCollection)
        {
            foreach (DocumentType docType in classification.DocumentTypesAll)
            {
                // Deduplicates by name, ignoring case, and the first type seen is kept: if two
                // classifications define "Invoice" and "INVOICE", only the first one's type
                // survives.
                if (availableTypes.Any(p => p.Name.Equals(docType.Name, StringComparison.OrdinalIgnoreCase)) == false)
                {
                    availableTypes.Add(docType);
                }
            }
        }

        AllTypes = availableTypes.ToList();

        AllTypes.Insert(0, new DocumentType("Unclassified")
        {
            Id = new Guid("11111111-1111-1111-1111-111111111111")
        });


        // Sorting after the insert places the Unclassified entry by its FullDescription, not
        // necessarily first.
        AllTypes = AllTypes.OrderBy(p => p.FullDescription).ToList();
    }

    private void AssignedList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {        
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                {
                    // Only the first new item is handled. Removing the Id before inserting it at
                    // the item's list position prevents duplicates and keeps the Ids in list
                    // order; for example, with Ids [A, C], B appended at index 2 gives [A, C, B].
                    int newIndex = _assignedList.IndexOf((DocumentType)e.NewItems[0]);                    
                    
                    //No duplicate entries. This will also changes the order, but this is required.
                    _activityContainer.AssignedDocumentTypeIds.Remove(((DocumentType)e.NewItems[0]).Id);
                    _activityContainer.AssignedDocumentTypeIds.Insert(newIndex, ((DocumentType)e.NewItems[0]).Id); 

                    break;
                }

            case NotifyCollectionChangedAction.Remove:
                {
                    _activityContainer.AssignedDocumentTypeIds.Remove((e.OldItems[0] as DocumentType).Id);
                    break;
                }

            case NotifyCollectionChangedAction.Reset:
                break;

            // Any other action, such as Move or Replace, throws.
            default:
                throw new Exception("Unhandled assignedList observablecollection action: " + e.Action.ToString());
        }
    }

    public DocumentType SelectedAvailable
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

            // Re-evaluated even when the value is unchanged, so the Add button follows every
            // selection event.
            AddAssignedCommand.InvalidateCanExecute();
        }
    }

    public Int32 SelectedAssignedIndex
    {
        get
        {
            return _selectedAssignedIndex;
        }
        set
        {
            _selectedAssignedIndex = value;
            OnPropertyChanged(nameof(SelectedAssignedIndex));
            RemoveAssignedCommand.InvalidateCanExecute();
        }
    }

    private DelegateCommand _saveCommand;
    public DelegateCommand SaveCommand => _saveCommand ??= new DelegateCommand(p => Save((RadWindow)p), p => true);

    private DelegateCommand _addAssignedCommand;
    /// <summary>
    /// Reads _availableList directly, so AvailableList must have been read once before this is
    /// evaluated.
    /// </summary>
    public DelegateCommand AddAssignedCommand => _addAssignedCommand ??= new DelegateCommand(p => AddAssignedDocumentType(), p => _availableList.Any() && SelectedAvailable != null);

    private DelegateCommand _removeAssignedCommand;
    public DelegateCommand RemoveAssignedCommand => _removeAssignedCommand ??= new DelegateCommand(p => RemoveAssignedDocumentType(), p => _assignedList != null && _assignedList.Any() && SelectedAssignedIndex != -1);

    protected override void Dispose(Boolean disposing)
    {
        if (disposing)
        {
            base.Dispose(true);
        }
    }

    internal void AddAssignedDocumentType()
    {
        if (SelectedAvailable == null)
        {
            return;
        }

        // Appends at the end, so the handler inserts the Id at the last position. Raising
        // AvailableList makes the view re-read that getter, which rebuilds the list without the
        // added type.
        _assignedList.Add(SelectedAvailable);
        OnPropertyChanged(nameof(AvailableList));

        if (_availableList.Any())
        {
            // Selects the first remaining type, so repeated adds need no new click; for example,
            // adding B from A, B, C leaves A selected.
            SelectedAvailable = _availableList.First();
        }

        AddAssignedCommand.InvalidateCanExecute();
    }

    internal void RemoveAssignedDocumentType()
    {
        // Removing the item triggers the handler, which drops its Id from the container.
        if (SelectedAssignedIndex > -1)
        {
            if (_assignedList.Any())
            {
                _assignedList.RemoveAt(SelectedAssignedIndex);
            }
        }

        if (_assignedList.Any())
        {
            // Selection resets to the first assigned item, or to -1 when the list is empty, which
            // disables RemoveAssignedCommand.
            SelectedAssignedIndex = 0;
        }
        else
        {
            SelectedAssignedIndex = -1;
        }

        // Re-reading AvailableList puts the removed type back among the available ones.
        OnPropertyChanged(nameof(AvailableList));
        RemoveAssignedCommand.InvalidateCanExecute();
    }

    private void Save(RadWindow w)
    {
        // Edits were already written to the container as they happened, so closing only reports
        // success to the caller.
        w.DialogResult = true;
        w.Close();
    }

    #endregion
}
