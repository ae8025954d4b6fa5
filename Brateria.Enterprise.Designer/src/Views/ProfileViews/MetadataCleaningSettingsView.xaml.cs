/*
 * WPF user control for metadata cleaning settings. Its code-behind only loads the markup, so
 * behavior comes from the markup and its bindings.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for MetadataCleaningSettings.xaml
    /// </summary>
    public partial class MetadataCleaningSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public MetadataCleaningSettingsView()
        {
            // Builds the control tree from markup; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
