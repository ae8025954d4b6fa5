using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for XmlGeneralSettingsView.xaml
/// </summary>
public partial class XmlGeneralSettingsView : UserControl
{
    public XmlGeneralSettingsView()
    {
        // Code-behind just builds the tree; settings come through XAML bindings.
        InitializeComponent();
    }
}
