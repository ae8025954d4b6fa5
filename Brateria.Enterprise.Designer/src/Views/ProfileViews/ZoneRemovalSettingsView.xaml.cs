/*
 * Code-behind that loads its XAML layout and sends preview mouse-wheel events from its controls to
 * the shared CommonEventHandler.HandlePreviewMouseWheel, so this view scrolls the same way as the
 * other settings views that use that handler.
 */
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Brateria.Enterprise.Common.UI.Gui;



namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ZoneRemovalSettingsView.xaml
    /// </summary>
    public partial class ZoneRemovalSettingsView : UserControl
    {
        #region Constructor
        /// <summary>
        /// Constructor of ZoneRemovalSettingsView.
        /// </summary>
        public ZoneRemovalSettingsView()
        {
            InitializeComponent();
        }
        #endregion

        #region MouseWheeel
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        #endregion
    }
}
