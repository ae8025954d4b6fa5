/*
 * Holds the rows shown for one validation run. GenerateResults suspends change notifications,
 * replaces all rows with one view model per result and adds a single "EMPTY" placeholder when no
 * results exist. It then resumes notifications on the UI dispatcher so the bound grid refreshes
 * once. SelectedValidationItem tracks the grid's current row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationViewModels
{
    public class ValidationListViewModel : TreeViewItemViewModel
    {
        private ValidationListItemViewModel _selectedValidationItem;

        private RadObservableCollection<ValidationListItemViewModel> _validationItems =
            new RadObservableCollection<ValidationListItemViewModel>();

        public ValidationListViewModel(TreeViewItemViewModel parent) : base(parent, false)
        {
        }

        public RadObservableCollection<ValidationListItemViewModel> ValidationItems
        {
            get
            {
                // The field initializer already creates the collection; this only rebuilds it if
                // the field was later set to null.
                if (_validationItems == null)
                    _validationItems = new RadObservableCollection<ValidationListItemViewModel>();

                return _validationItems;
            }
        }

        public ValidationListItemViewModel SelectedValidationItem
        {
            get { return _selectedValidationItem; }
            set
            {
                // Assigning the same row again raises no notification.
                if (SelectedValidationItem != value)
                {
                    _selectedValidationItem = value;
                    OnPropertyChanged(nameof(SelectedValidationItem));
                }
            }
        }

        public void GenerateResults(List<ValidateResult> results)
        {
            ValidationItems.SuspendNotifications();
            // Items are cleared and refilled while notifications are suspended, so the grid does
            // not redraw once per added row.
            ValidationItems.Clear();

            foreach (var validateResult in results)
            {
                ValidationItems.Add(new ValidationListItemViewModel(validateResult, this));
            }

            // An empty results list yields exactly one row, the placeholder, so the grid never
            // shows an empty list.
            if (!ValidationItems.Any())
            {
                var vr = new ValidateResult("EMPTY");
                ValidationItems.Add(new ValidationListItemViewModel(vr, this));
            }

#pragma warning disable VSTHRD110
            // GenerateResults can run off the UI thread, because ValidateConfig is started inside
            // Task.Run, so resuming is marshalled onto the application dispatcher where WPF
            // bindings live.
            Application.Current?.Dispatcher?.Invoke(delegate ()
            {
                ValidationItems.ResumeNotifications();
            });
#pragma warning restore VSTHRD110
        }
    }
}
