using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for TextGeneralSettingsView.xaml
/// </summary>
public partial class TextGeneralSettingsView : UserControl
{
    public TextGeneralSettingsView()
    {
        // Only loads the XAML; no event handlers are defined here.
        InitializeComponent();
    }
}
