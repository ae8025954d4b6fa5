/*
 * Code-behind for a user control that initializes its XAML and routes right-button presses on text
 * boxes to a shared handler along with its data context.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews;

/// <summary>
/// Interaction logic for CompletionSettingsView.xaml
/// </summary>
public partial class CompletionSettingsView : UserControl
{
    public CompletionSettingsView()
    {
        InitializeComponent();
    }
    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Hands over the sender and the bound view model, so the common handler can act on this
        // view's data.
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, this.DataContext);
    }
}
