/*
 * WPF user control for metadata inventory settings. Its code-behind only loads the markup and
 * leaves all behavior to the markup.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for MetadataInventorySettingsView.xaml
    /// </summary>
    public partial class MetadataInventorySettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public MetadataInventorySettingsView()
        {
            // Loads the markup; code that uses named elements must come after this call.
            InitializeComponent();
        }
    }
}
