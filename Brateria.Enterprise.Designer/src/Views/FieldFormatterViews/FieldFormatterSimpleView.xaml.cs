/*
 * Code-behind for the simple formatter view that passes mouse-wheel events to the shared handler.
 * It also passes right-button presses on text boxes, together with this view's DataContext, to the
 * shared right-click handler.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.FieldFormatterViews;

/// <summary>
/// Interactielogica voor FieldFormatterSimpleView.xaml
/// </summary>
public partial class FieldFormatterSimpleView : UserControl
{
    public FieldFormatterSimpleView()
    {
        InitializeComponent();
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
