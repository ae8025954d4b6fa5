/*
 * Backs a dialog where activity types are picked from a filtered list and assigned to a workflow.
 * AvailableList is recomputed on every read from the enum, the assigned list, the workflow's
 * activities, the loaded application and the cached license, so it has no backing field. The add
 * and remove methods edit AssignedList and then call RefreshActivitiesList, which reorders it and
 * raises change notifications for both lists so the available side is filtered again. Save
 * reorders the workflow's activity list around its fixed activity types, then sets the window's
 * dialog result and closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    public class WorkflowDialogViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Its Activities and FixedActivityTypes drive both filtering and ordering, and Save
        /// replaces its Activities list.
        /// </summary>
        private readonly Brateria.Enterprise.Core.Settings.Workflow _workflow;

        private RadObservableCollection<Brateria.Enterprise.Core.Settings.ActivityContainer> _assignedList;

        private Brateria.Enterprise.Common.ActivityTypes _selectedAvailable;
        /// <summary>
        /// Starts at 0; RemoveAssignedActivity treats -1 as no selection.
        /// </summary>
        private int _selectedAssignedIndex;
        #endregion

        public WorkflowDialogViewModel(Brateria.Enterprise.Core.Settings.Workflow workflow)
        {
            _workflow = workflow;
        }

        #region Properties

        public List<Brateria.Enterprise.Common.ActivityTypes> AvailableList
        {
            get
            {
                // Every enum value except Import is a candidate. MetadataInventoryError,
                // CompletionError, MetadataCleaningError, HttpError and CompletionProcessed are
                // each dropped once any container of that type exists in AssignedList or in the
                // workflow's activities, so each can be assigned only once. Results are sorted by
                // their names as text.
                var res = Enum.GetValues(typeof (Brateria.Enterprise.Common.ActivityTypes)).Cast<Brateria.Enterprise.Common.ActivityTypes>()
                    .Where(
                    p => p != ActivityTypes.Import
                    && (!(AssignedList.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.MetadataInventoryError) || _workflow.Activities.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.MetadataInventoryError)) || p != Brateria.Enterprise.Common.ActivityTypes.MetadataInventoryError)
                    && (!(AssignedList.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.CompletionError) || _workflow.Activities.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.CompletionError)) || p != Brateria.Enterprise.Common.ActivityTypes.CompletionError)
                    && (!(AssignedList.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.MetadataCleaningError) || _workflow.Activities.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.MetadataCleaningError)) || p != Brateria.Enterprise.Common.ActivityTypes.MetadataCleaningError)
                    && (!(AssignedList.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.HttpError) || _workflow.Activities.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.HttpError)) || p != Brateria.Enterprise.Common.ActivityTypes.HttpError)
                    && (!(AssignedList.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.CompletionProcessed) || _workflow.Activities.Any(q => q.ActivityType == Brateria.Enterprise.Common.ActivityTypes.CompletionProcessed))
                    || p != Brateria.Enterprise.Common.ActivityTypes.CompletionProcessed)).OrderBy(p => p.ToString()).ToList();

                // Outside the Designer application the four metadata types are hidden; Remove does
                // nothing for a type the filter above already dropped.
                if (Global.LoadedPlugin != Brateria.Enterprise.Common.Applications.Designer)
                {
                    res.Remove(Brateria.Enterprise.Common.ActivityTypes.MetadataInventoryError);
                    res.Remove(Brateria.Enterprise.Common.ActivityTypes.MetadataCleaningError);
                    res.Remove(Brateria.Enterprise.Common.ActivityTypes.MetadataCleaning);
                    res.Remove(Brateria.Enterprise.Common.ActivityTypes.MetadataInventory);
                }

                // A missing cached license counts the same as a license without the addon.
                if (Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel.LicenseCached == null || !Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel.LicenseCached.Addons.Contains(Brateria.Enterprise.Common.Addons.Archive))
                {
                    res.Remove(Brateria.Enterprise.Common.ActivityTypes.Archiving);
                }
                if (Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel.LicenseCached == null || !Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel.LicenseCached.Addons.Contains(Brateria.Enterprise.Common.Addons.Mip))
                {
                    res.Remove(Brateria.Enterprise.Common.ActivityTypes.MipHandler);
                }
                // Other is removed regardless of license or application.
                res.Remove(ActivityTypes.Other);

                return res;
            }
        }

        /// <summary>
        /// Created on first read and then kept, so every caller works on the same instance.
        /// </summary>
        public RadObservableCollection<Brateria.Enterprise.Core.Settings.ActivityContainer> AssignedList
        {
            get
            {
                if (_assignedList == null)
                {
                    _assignedList = new RadObservableCollection<Brateria.Enterprise.Core.Settings.ActivityContainer>();
                }
                return _assignedList;
            }
        }


        public Brateria.Enterprise.Common.ActivityTypes SelectedAvailable
        {
            get { return _selectedAvailable; }
            set
            {
                // Notification is raised only when the value actually changes.
                if (_selectedAvailable != value)
                {
                    _selectedAvailable = value;
                    OnPropertyChanged("SelectedAvailable");
                }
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
                    OnPropertyChanged("SelectedAssignedIndex");
                }
            }
        }

        #endregion

        #region Commands

        private DelegateCommand _saveCommand;
        /// <summary>
        /// The command parameter must be the dialog's RadWindow, since it is cast directly before
        /// Save runs.
        /// </summary>
        public DelegateCommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    _saveCommand = new DelegateCommand(
                        p => Save((RadWindow)p),//param
                        p => { return true; }//can exec func
                      );
                }
                return _saveCommand;
            }
        }

        private DelegateCommand _addAssignedCommand;
        public DelegateCommand AddAssignedCommand
        {
            get
            {
                if (_addAssignedCommand == null)
                {
                    // Both list commands can always execute; the guards live inside the methods
                    // they call.
                    _addAssignedCommand = new DelegateCommand
                    (
                        p => AddAssignedActivity(),//param
                        p => { return true; }//can exec func
                    );
                }
                return _addAssignedCommand;
            }
        }

        private DelegateCommand _removeAssignedCommand;
        public DelegateCommand RemoveAssignedCommand
        {
            get
            {
                if (_removeAssignedCommand == null)
                {
                    _removeAssignedCommand = new DelegateCommand
                    (
                        p => RemoveAssignedActivity(),//param
                        p => { return true; }//can exec func
                    );
                }
                return _removeAssignedCommand;
            }
        }



        #endregion

        #region Methods

        protected void Save(RadWindow w)
        {
            // Takes, in FixedActivityTypes order, the first activity of each fixed type and
            // removes it from the workflow list; the rest are then inserted at index 1, after the
            // first fixed one. For fixed types A and B with activities X, A, Y, B the result is A,
            // X, Y, B. Index 1 requires at least one fixed activity to be found, otherwise
            // InsertRange throws ArgumentOutOfRangeException.
            var planChangedList = new List<IActivityContainer>();
            foreach (var type in _workflow.FixedActivityTypes)
            {
                var pc = _workflow.Activities.FirstOrDefault(p => p.ActivityType == type);
                if (pc != null)
                {
                    planChangedList.Add(pc);
                    _workflow.Activities.Remove(pc);
                }
            }
            planChangedList.InsertRange(1, _workflow.Activities);
            _workflow.Activities = planChangedList;

            // DialogResult is set before Close so the caller sees the dialog as confirmed.
            w.DialogResult = true;
            w.Close();
        }

        /// <summary>
        /// Base disposal runs only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) base.Dispose(true);
        }
        #endregion

        public void AddAssignedActivity()
        {
            // Import is never added even if selected; the selection is still reset below.
            if (SelectedAvailable != Brateria.Enterprise.Common.ActivityTypes.Import)
            {
                var activityContainer = new Brateria.Enterprise.Core.Settings.ActivityContainer { ActivityType = SelectedAvailable };

                // Finds the last assigned activity whose type name contains "Error". With A,
                // HttpError, B, CompletionError that is index 3, so the new item goes at 3, just
                // before CompletionError; an index of 0 or -1 appends instead.
                int indexOf = AssignedList.ToList().FindLastIndex(p => p.ActivityType.ToString().Contains("Error"));

                if (indexOf > 0)
                {
                    AssignedList.Insert(indexOf, activityContainer);
                }
                else
                {
                    AssignedList.Add(activityContainer);
                }

                // Refreshing reorders the fixed types and re-filters AvailableList so a single-use
                // type just added disappears from it.
                RefreshActivitiesList();
            }
            // Resets the choice to the first available type; this throws if AvailableList is
            // empty.
            SelectedAvailable = AvailableList[0];
        }

        public void RemoveAssignedActivity()
        {
            // The Count check does not bound the index; it must still be below Count for RemoveAt
            // to succeed.
            if (SelectedAssignedIndex > -1 && AssignedList.Count > 0)
            {
                AssignedList.RemoveAt(SelectedAssignedIndex);
                RefreshActivitiesList();
            }
        }

        internal void RefreshActivitiesList()
        {
            // The snapshot is taken before clearing, since the live collection is emptied next.
            var planChangedList = AssignedList.ToList();

            // Suspending notifications lets the clear and the re-adds reach bound views as one
            // update instead of one per item.
            AssignedList.SuspendNotifications();
            AssignedList.Clear();

            // changed types need to be sorted
            foreach (var type in _workflow.FixedActivityTypes)
            {
                // Fixed types are added first in FixedActivityTypes order, taking the first match
                // of each; further containers of a fixed type stay in the snapshot.
                var pc = planChangedList.FirstOrDefault(p => p.ActivityType == type);
                if (pc != null)
                {
                    AssignedList.Add(pc);
                    planChangedList.Remove(pc);
                }
            }
            // The remaining activities are inserted at index 0, ahead of the fixed ones: for fixed
            // types A, B and list B, X, A, Y the result is X, Y, A, B. Save orders differently,
            // placing the others after the first fixed activity.
            AssignedList.InsertRange(planChangedList, 0);

            AssignedList.ResumeNotifications();

            // AvailableList is computed, so raising its change makes bound views re-read the
            // filter against the new assignments.
            OnPropertyChanged("AssignedList");
            OnPropertyChanged("AvailableList");
        }
    }
}
