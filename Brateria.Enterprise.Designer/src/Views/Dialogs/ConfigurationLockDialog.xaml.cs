/*
 * Code-behind for a plain WPF window that only loads its XAML.
 */
using System.Windows;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class ConfigurationLockDialog : Window
{
    public ConfigurationLockDialog()
    {
        InitializeComponent();
    }
}
