/*
 * Code-behind for the combo locator view that forwards double-clicks to the view model's add and
 * remove commands and shows a grid result in a document viewer window. A double-click on a result
 * row reuses an open viewer window or opens a new one through ShowViewer, then finds it again in
 * the application's window list. The image is reloaded only when the viewer holds a different
 * path. Afterwards the result is shown as the viewer's only selection zone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Application = System.Windows.Application;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorComboView.xaml
    /// </summary>
    public partial class LocatorComboView : UserControl
    {
        public LocatorComboView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The shared handler receives the wheel events that the XAML routes here from this view's
        /// controls.
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// Assumes DataContext is a ComboLocatorViewModel; the command gets a null parameter and
        /// works on the view model's own selection state.
        /// </summary>
        private void AvailableLocators_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as ComboLocatorViewModel)!.AddAssignedCommand.Execute(null);
        }

        /// <summary>
        /// Same pattern as the available list, but runs the remove command for the assigned list.
        /// </summary>
        private void AssignedLocators_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as ComboLocatorViewModel)!.RemoveAssignedCommand.Execute(null);
        }

        /// <summary>
        /// Reads the selected row rather than the row under the mouse, and does nothing unless it
        /// implements IAlternative.
        /// </summary>
        private void radGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Check if there is a result for this row, if so open it in viewer
            if (!((sender as RadGridView)!.SelectedItem is IAlternative result))
                return;

            // The viewer is recognised by its window content type, so the first matching window is
            // reused for every later result.
            var docWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            var path = result.FileNameFull;

            // With no viewer open, one is created for this result and its path, and the method
            // stops if creating it failed.
            if (docWindow == null)
            {
                path = ShowViewer(result, path);
                if (path == null)
                    return;
                // ShowViewer returns only the path, so the window just shown is looked up again
                // the same way.
                docWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }

            // A viewer already showing this path keeps its image, and only activation and the zone
            // update below run.
            if (!((docWindow.Content as DocumentViewerImageDialog)!.DataContext as DocumentViewerImageDialogViewModel)!.ImgSrcPath.Equals(path))
            {
                // UpdateImage
                var viewModel = (docWindow.Content as DocumentViewerImageDialog)!.DataContext as DocumentViewerImageDialogViewModel;
                viewModel!.ImgSrcPath = path;
                viewModel.Header = Path.GetFileName(path);
                // Uses the OCR results of the document's first media item, keeping only the Ocr
                // result type; with no document the list is null.
                viewModel!.OcrResults = result.Document?.Media.First().OcrResults.Where(p => p.ResultType == RecogResultTypes.Ocr).ToList();
                viewModel.ShowImageCommand.Execute(null);
            }

            // Brings the viewer to the front whether it was just opened or reused.
            docWindow.Activate();

            // Add selection zone
            var zones = new List<SelectionZone>() { new(0, 0, result) };
            ((docWindow.Content as DocumentViewerImageDialog)!.DataContext as DocumentViewerImageDialogViewModel)!.Zones = zones;

        }

        /// <summary>
        /// Returns the given path on success and null when building or showing the dialog throws,
        /// which tells the caller to stop.
        /// </summary>
        private string ShowViewer(IAlternative result, string viewerImg)
        {
            try
            {
                var VisuPDFFilename = viewerImg;

                var dataContext = new DocumentViewerImageDialogViewModel(result, viewerImg, result.Document, Path.GetFileName(VisuPDFFilename));

                // The first window in the application's collection becomes the owner; Show is
                // non-modal and returns at once.
                var dialog = new DocumentViewerImageDialog { DataContext = dataContext, Owner = (Window)Application.Current.Windows[0] };

                dialog.Show();
            }
            catch (Exception)
            {
                // Any exception is turned into an error popup rather than passed on to the caller.
                MessageHandler.SendPopupError(Properties.Resources.Message_DocumentViewer_Title, Properties.Resources.Message_Error_DocumentNotPDFOrImage);
                return null;
            }
            return viewerImg;
        }
    }
}
