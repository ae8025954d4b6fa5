/*
 * Code-behind for a Telerik dialog window that only loads its XAML.
 */
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class DbInternalLookupDialog : RadWindow
{
    public DbInternalLookupDialog()
    {
        InitializeComponent();
    }
}
