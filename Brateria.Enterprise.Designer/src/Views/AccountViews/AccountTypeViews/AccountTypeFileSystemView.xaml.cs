/*
 * Code-behind for a WPF user control that contains no logic beyond loading its XAML-defined
 * layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeViews
{
    /// <summary>
    /// Interaction logic for AccountTypeFileSystemView.xaml
    /// </summary>
    public partial class AccountTypeFileSystemView : UserControl
    {
        public AccountTypeFileSystemView()
        {
            InitializeComponent();
        }
    }
}
