/*
 * Code-behind for the convert settings view that turns double-clicks on its two lists into the
 * view model's add and remove commands. It also forwards mouse wheel events to the shared handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ConvertSettingsView.xaml
    /// </summary>
    public partial class ConvertSettingsView : UserControl
    {
        /// <summary>
        /// Returns a fixed name string that does not depend on this view's state.
        /// </summary>
        public string ViewName { get { return "BatchStructureView"; } }

        public ConvertSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Double-clicking the supported types list runs AddSupportedFileCommand with a null
        /// parameter, so the command must work out what to add from view model state.
        /// </summary>
        private void SupportedTypes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as ConvertSettingsViewModel).AddSupportedFileCommand.Execute(null);
        }
        /// <summary>
        /// Double-clicking the convert types list runs RemoveSupportedFileCommand, also with a null
        /// parameter.
        /// </summary>
        private void ConvertTypes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as ConvertSettingsViewModel).RemoveSupportedFileCommand.Execute(null);
        }
        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
    }
}
