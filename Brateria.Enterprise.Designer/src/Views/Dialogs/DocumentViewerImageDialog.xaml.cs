using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// Shows a page image of a test file with the zones of the results found on it (a
    /// <see cref="DocumentViewerImageDialogViewModel"/>); the locator views reuse an open one.
    /// </summary>
    public partial class DocumentViewerImageDialog
    {
        public DocumentViewerImageDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Scales the page so that its width fills the window.
        /// </summary>
        public void FitToWidthButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is DocumentViewerImageDialogViewModel viewModel && viewModel.ImageWidth > 0 && zoomBorder.ActualWidth > 0)
            {
                double scale = zoomBorder.ActualWidth / viewModel.ImageWidth;
                ViewerControl.LayoutTransform = new ScaleTransform(scale, scale);
            }
        }
    }

    /// <summary>
    /// The page of the viewer: the image with the zones drawn over it.
    /// </summary>
    public class DocumentViewerCanvas : Canvas
    {
        /// <summary>
        /// Replaces the zones shown by these.
        /// </summary>
        public void ShowZones(List<SelectionZone> zones)
        {
            ((DocumentViewerImageDialogViewModel)DataContext).Zones = zones;
        }
    }
}
