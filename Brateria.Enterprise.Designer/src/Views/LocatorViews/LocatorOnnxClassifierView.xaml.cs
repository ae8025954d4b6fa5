/*
 * Code-behind for the ONNX classifier locator view, whose only own logic asks the view model to
 * refresh its model versions when VersionsOpened fires.
 */
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    public partial class LocatorOnnxClassifierView : UserControl
    {
        public LocatorOnnxClassifierView()
        {
            InitializeComponent();
        }

        private void VersionsOpened(object sender, EventArgs e)
        {
            var vm = DataContext as OnnxClassifierLocatorViewModel;
            // If DataContext is null or another type, vm is null and the refresh is skipped.
            vm?.RefreshModelVersions();
        }
    }
}
