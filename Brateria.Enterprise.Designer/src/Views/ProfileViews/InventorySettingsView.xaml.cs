/*
 * WPF user control for inventory settings whose code-behind does nothing but load its markup,
 * leaving behavior to the markup.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for InventorySettingsView.xaml
    /// </summary>
    public partial class InventorySettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public InventorySettingsView()
        {
            // Loads the markup; any constructor code that touches named elements must follow this
            // call.
            InitializeComponent();
        }
    }
}
