/*
 * WPF user control for file insertion settings. Its code-behind only loads the markup, so all
 * behavior comes from the markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;


using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImportViewModels;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for FileInsertionSettingsView.xaml
    /// </summary>
    public partial class FileInsertionSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public FileInsertionSettingsView()
        {
            // Builds the control from its markup; named elements are null until this call runs.
            InitializeComponent();
        }
    }
}
