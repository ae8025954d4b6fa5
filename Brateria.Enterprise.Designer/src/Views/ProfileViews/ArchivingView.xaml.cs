/*
 * Code-behind for a user control that builds its XAML layout and sends right-button presses on
 * text boxes to a common handler.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews;
/// <summary>
/// Interaction logic for ArchivingView.xaml
/// </summary>
public partial class ArchivingView : UserControl
{
    public ArchivingView()
    {
        InitializeComponent();
    }
    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The view's data context goes along with the sender, so the common handler can reach the
        // bound view model.
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, this.DataContext);
    }
}
