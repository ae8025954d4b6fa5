/*
 * Code-behind for the amount formatter view; it only forwards the preview mouse-wheel event, with
 * its sender and arguments, to the shared CommonEventHandler.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.FieldFormatterViews;

/// <summary>
/// Interactielogica voor FieldFormatterAmountView.xaml
/// </summary>
public partial class FieldFormatterAmountView : UserControl
{
    public FieldFormatterAmountView()
    {
        InitializeComponent();
    }
    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

}
