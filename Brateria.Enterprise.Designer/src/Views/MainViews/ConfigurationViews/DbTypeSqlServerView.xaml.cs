/*
 * Code-behind for the SQL Server settings view. It maps the authentication radio buttons to the
 * view model's integrated-security setting and copies the PasswordBox value, which cannot be
 * data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

namespace Brateria.Enterprise.Designer.Views.MainViews.ConfigurationViews;

/// <summary>
/// Interaction logic for DbTypeSqlServerView.xaml
/// </summary>
public partial class DbTypeSqlServerView : UserControl
{
    public DbTypeSqlServerView()
    {
        InitializeComponent();
    }

    private void RadioButton_Click(object sender, RoutedEventArgs e)
    {
        RadioButton rb = sender as RadioButton;

        // The button is recognised by its XAML name: "rdoAuth" turns integrated security off,
        // "rdoIntSec" turns it on, and any other name changes nothing.
        if (rb.Name.Equals("rdoAuth"))
        {
            ((DbTypeSqlServerViewModel) DataContext).SetIntegratedSecurity(false);
        }

        if (rb.Name.Equals("rdoIntSec"))
        {
            ((DbTypeSqlServerViewModel) DataContext).SetIntegratedSecurity(true);
        }
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // A null DataContext skips the copy. Unlike the PostgreSQL view, this one writes the
        // password whether or not the box has focus.
        if (DataContext == null)
        {
            return;
        }
        
        ((DbTypeSqlServerViewModel) DataContext).Password = ((PasswordBox) sender).Password;
    }
}
