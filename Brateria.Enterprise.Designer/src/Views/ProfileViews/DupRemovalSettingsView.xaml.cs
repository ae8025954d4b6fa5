/*
 * Code-behind that only loads the XAML-defined duplicate removal settings layout. It adds no event
 * handling of its own, so behavior comes from markup and its data context.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for DupRemovalSettingsView.xaml
    /// </summary>
    public partial class DupRemovalSettingsView : UserControl
    {
        public DupRemovalSettingsView()
        {
            InitializeComponent();
        }
    }
}
