/*
 * Code-behind for a Telerik dialog window whose only logic runs as the window closes, handing off
 * to its settings view model.
 */
using System.Windows;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows.Controls;
// ReSharper disable PossibleNullReferenceException

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class ActivityContainerSettingsDialog : RadWindow
{
    public ActivityContainerSettingsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Checks for changed settings before disposing the view model; both casts require DataContext
    /// to be that view model type.
    /// </summary>
    private void RadWindow_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
    {
        (DataContext as ActivityContainerSettingsDialogViewModel)!.CheckSettingsChanged();
        (DataContext as ActivityContainerSettingsDialogViewModel)!.Dispose();
    }
}
