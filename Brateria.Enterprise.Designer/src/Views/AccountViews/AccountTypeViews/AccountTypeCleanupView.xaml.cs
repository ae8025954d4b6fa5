/*
 * Code-behind for a WPF user control whose only code loads its XAML-defined layout when the
 * control is constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeViews
{
    /// <summary>
    /// Interaction logic for AccountTypeCleanupView.xaml
    /// </summary>
    public partial class AccountTypeCleanupView : UserControl
    {
        public AccountTypeCleanupView()
        {
            InitializeComponent();
        }
    }
}
