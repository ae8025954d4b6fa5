/*
 * Code-behind for the validation list. A double-click on the grid jumps to the error of the
 * selected validation item, and the toggle buttons rebuild the distinct-value filter on the Weight
 * column.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationViewModels;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    /// <summary>
    /// Interaction logic for ValidationView.xaml
    /// </summary>
    public partial class ValidationView : UserControl
    {
        #region Constructor

        public ValidationView()
        {
            InitializeComponent();
        }

        #endregion Constructor

        #region EventHandler Methods

        #region Grid Events

        /// <summary>
        /// Preview Mouse Double Click event handler. Jumps to the error of the selected validation item.
        /// </summary>
        private void radGridView_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            /// Find the relevant error link and launch it.
            ValidationListViewModel viewmodel = (
                (base.DataContext as ValidationViewModel)
                .ValidationPresentation
            ) as ValidationListViewModel;
            // With no item selected, the null-conditional call does nothing.
            viewmodel.SelectedValidationItem?.GoToError();
        }
        #endregion Grid Events

        #region Button Events

        /// <summary>
        /// Handler for Fileter Buttons
        /// </summary>
        private void RadToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Get Filter
            var filterColumn = radGridView.Columns["Weight"];
            var filter = filterColumn.ColumnFilterDescriptor;

            // Notifications are suspended so that clearing and re-adding values is applied as one
            // filter change, instead of the grid refiltering after each step.
            filter.SuspendNotifications();
            filter.DistinctFilter.Clear();

            // Errors and Warnings each add their own weight, so checking both shows both. When
            // both are unchecked, only Information items are shown. An IsChecked of null counts as
            // neither checked nor unchecked.
            if (btnErrors.IsChecked == true)
                filter.DistinctFilter.AddDistinctValue(Brateria.Enterprise.Common.Interfaces.ValidateResult.Weights.Error);
            if (btnWarnings.IsChecked == true)
                filter.DistinctFilter.AddDistinctValue(Brateria.Enterprise.Common.Interfaces.ValidateResult.Weights.Warning);
            if (btnErrors.IsChecked == false && 
                btnWarnings.IsChecked == false)
                filter.DistinctFilter.AddDistinctValue(Brateria.Enterprise.Common.Interfaces.ValidateResult.Weights.Information);

            filter.ResumeNotifications();
        }

        #endregion Button Events

        #endregion EventHandler Methods
    }
}
