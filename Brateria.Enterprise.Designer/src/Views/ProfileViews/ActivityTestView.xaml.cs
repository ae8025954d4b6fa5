/*
 * Code-behind for a user control that loads its XAML layout and hands text box right-button
 * presses to a shared handler.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews;
/// <summary>
/// Interaction logic for ActivityTestView.xaml
/// </summary>
public partial class ActivityTestView : UserControl
{
    public ActivityTestView()
    {
        InitializeComponent();
    }
    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Passes both the clicked text box and this view's data context, so the shared handler
        // gets the bound view model.
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, this.DataContext);
    }
}
