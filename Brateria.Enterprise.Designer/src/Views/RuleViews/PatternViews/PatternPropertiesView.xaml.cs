/*
 * Code-behind for a user control that builds its XAML layout and passes preview mouse-wheel events
 * on to a shared handler.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;
/// <summary>
/// Interaction logic for PatternPropertiesView.xaml
/// </summary>
public partial class PatternPropertiesView : UserControl
{
    public PatternPropertiesView()
    {
        InitializeComponent();
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The sender and event arguments are forwarded unchanged, so scrolling here behaves like
        // the other views that use this handler.
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }
}
