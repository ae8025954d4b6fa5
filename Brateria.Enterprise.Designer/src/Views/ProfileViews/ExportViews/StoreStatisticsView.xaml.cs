using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for StoreStatisticsView.xaml
/// </summary>
public partial class StoreStatisticsView : UserControl
{
    public StoreStatisticsView()
    {
        // No code-behind handlers; behaviour lives in XAML and its bindings.
        InitializeComponent();
    }
}
