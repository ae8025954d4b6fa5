/*
 * Code-behind for a view bound to a LicenseViewModel. On load it asks the view model to refresh
 * from its activated license file. It forwards preview mouse-wheel events to the shared handler
 * and copies the license GUID to the clipboard.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class LicenseView : UserControl
    {
        public LicenseView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This passes the view model's own ActivatedLicenseFile back with true, so each load
            // refreshes the current license. DataContext must be a LicenseViewModel because a
            // direct cast is used.
            if (DataContext is not null)
                ((ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel)DataContext).RefreshLicenseFile(((ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel)DataContext).ActivatedLicenseFile, true);
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        private void btnCopyGUID_Click(object sender, RoutedEventArgs e)
        {
            // When a DataContext is set, the GUID from DetailsVm is put on the system clipboard as
            // text.
            if (DataContext is not null)
                Clipboard.SetText(((ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel)DataContext).DetailsVm.LicenseGUID);
        }
    }
}
