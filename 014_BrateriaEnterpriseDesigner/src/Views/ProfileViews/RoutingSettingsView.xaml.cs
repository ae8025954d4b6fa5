using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RoutingSettingsViewModels;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    public partial class RoutingSettingsView : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public RoutingSettingsView()
        {
            // Builds the visual tree from the matching XAML; this view adds no logic of its own.
            InitializeComponent();
        }
    }
}
