using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews;

/// <summary>
/// Interaction logic for CompressionSettingsView.xaml
/// </summary>
public partial class CompressionSettingsView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML layout; no other logic here.
    /// </summary>
    public CompressionSettingsView()
    {
        InitializeComponent();
    }
}
