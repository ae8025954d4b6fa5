/*
 * Code-behind for a WPF settings view that loads its XAML content, forwards text box right-clicks
 * to a shared handler and exposes a fixed view name.
 */
using System.Windows;
using System.Windows.Controls;

using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for KcSettingsView.xaml
/// </summary>
public partial class KcSettingsView : UserControl
{
    /// <summary>
    /// A fixed literal, so renaming the class leaves this value unchanged.
    /// </summary>
    public string ViewName => "KcSettingsView";

    public KcSettingsView()
    {
        InitializeComponent();
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
