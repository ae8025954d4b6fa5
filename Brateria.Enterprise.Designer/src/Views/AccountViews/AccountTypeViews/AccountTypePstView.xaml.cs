/*
 * Code-behind for a WPF user control whose constructor only loads the layout from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeViews
{
    /// <summary>
    /// Interaction logic for AccountTypePstView.xaml
    /// </summary>
    public partial class AccountTypePstView : UserControl
    {
        public AccountTypePstView()
        {
            InitializeComponent();
        }
    }
}
