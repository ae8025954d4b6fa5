/*
 * Code-behind for the selection list model locator view. Each time the model versions drop-down
 * opens, it asks the SelectionListModelLocatorViewModel to refresh the versions, so the list is
 * rebuilt on every open.
 */
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaktionslogik für LocatorSelectionListModelView.xaml
    /// </summary>
	public partial class LocatorSelectionListModelView : UserControl
	{
        public LocatorSelectionListModelView()
		{
			this.InitializeComponent();
		}

        private void ModelVersions_DropDownOpened(object sender, EventArgs e)
        {
            var viewModel = this.DataContext as SelectionListModelLocatorViewModel;
            // With any other DataContext, or none, the drop-down opens with its current items
            // unchanged.
            if(viewModel != null)
            {
                viewModel.RefreshModelVersions();
            }
        }
	}
}
