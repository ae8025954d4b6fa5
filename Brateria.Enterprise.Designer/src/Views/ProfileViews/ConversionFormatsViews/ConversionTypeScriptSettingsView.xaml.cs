/*
 * Code-behind for a WPF user control with no logic of its own; its constructor only builds the
 * controls declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ConversionFormatsViews;

/// <summary>
/// Interaction logic for ConversionTypeScriptSettingsView.xaml
/// </summary>
public partial class ConversionTypeScriptSettingsView : UserControl
{
    public ConversionTypeScriptSettingsView()
    {
        InitializeComponent();
    }
}
