/*
 * Code-behind for a WPF user control whose only logic is loading the layout defined in its XAML
 * when constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews
{
    /// <summary>
    /// Interaction logic for AccountPropertiesView.xaml
    /// </summary>
    public partial class AccountPropertiesView : UserControl
    {
        public AccountPropertiesView()
        {
            InitializeComponent();
        }
    }
}
