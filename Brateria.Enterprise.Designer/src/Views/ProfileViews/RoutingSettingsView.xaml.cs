/*
 * Code-behind for a user control whose layout and bindings are all defined in XAML; its only work
 * is loading that markup.
 */
using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    public partial class RoutingSettingsView : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public RoutingSettingsView()
        {
            InitializeComponent();
        }
    }
}
