/*
 * Code-behind for a user control that builds its XAML layout and forwards preview mouse-wheel
 * events to a shared handler.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProjectsViews;
/// <summary>
/// Interaction logic for ProjectView.xaml
/// </summary>
public partial class ProjectView : UserControl
{
    public ProjectView()
    {
        InitializeComponent();
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Passes the original sender and event arguments through unchanged to the common handler.
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }
}
