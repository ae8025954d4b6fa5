/*
 * Code-behind for the date formatter view that forwards mouse-wheel events to the shared handler
 * and turns double-clicks into list moves. A double-click on the available formats runs the view
 * model's add command, and one on the selected formats runs its remove command. The DataContext
 * must be a FieldFormatterDateViewModel or the casts throw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;

namespace Brateria.Enterprise.Designer.Views.FieldFormatterViews;

/// <summary>
/// Interactielogica voor FieldFormatterDateView.xaml
/// </summary>
public partial class FieldFormatterDateView : UserControl
{
    public FieldFormatterDateView()
    {
        InitializeComponent();
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

    private void AvailableFormats_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ((FieldFormatterDateViewModel)DataContext).AddAssignedCommand.Execute(null);
    }

    private void SelectedFormats_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ((FieldFormatterDateViewModel)DataContext).RemoveAssignedCommand.Execute(null);
    }
}
