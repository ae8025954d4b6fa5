/*
 * Code-behind for the content match locator view that shows a result grid row in a document viewer
 * window when it is double-clicked. The handler reuses an open viewer window or opens one through
 * ShowViewer. It reloads the image only for a new path and then fits the image to the width of the
 * window. ShowViewer gives the viewer an empty alternative, so no result zone is drawn.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using Application = System.Windows.Application;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction Logic for LocatorContentMatchView.xaml
    /// </summary>
    public partial class LocatorContentMatchView : UserControl
    {
        public LocatorContentMatchView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The shared handler receives the wheel events that the XAML routes here.
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// Runs only when the selected row is a LocatorClassResultViewModel whose Result is not
        /// null; the pattern binds that Result as result.
        /// </summary>
        private void radGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Check if there is a result for this row, if so open it in viewer
            if (!((sender as RadGridView)!.SelectedItem is LocatorClassResultViewModel { Result: { } result }))
                return;
            // The first window whose content is the viewer dialog is reused, so one viewer serves
            // all rows.
            var docWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            var path = result.FileNameFull;

            if (docWindow == null)
            {
                // A null return means the viewer could not be opened, so nothing further happens.
                path = ShowViewer(result, path);
                if (path == null)
                    return;
                // The new window is found again because ShowViewer returns only the path.
                docWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }

            // Same path means the loaded image is kept and only activation and fitting follow.
            if (!((docWindow.Content as DocumentViewerImageDialog)!.DataContext as DocumentViewerImageDialogViewModel)!.ImgSrcPath.Equals(path))
            {
                // UpdateImage
                var viewModel = (docWindow.Content as DocumentViewerImageDialog)!.DataContext as DocumentViewerImageDialogViewModel;
                viewModel!.ImgSrcPath = path;
                // Set the Tabtitle to the filename of the loaded image
                viewModel.Header = Path.GetFileName(path);
                // OCR results come from the document's first media item, filtered to the Ocr type;
                // null when the result has no document.
                viewModel!.OcrResults = result.Document?.Media.First().OcrResults.Where(p => p.ResultType == RecogResultTypes.Ocr).ToList();
                viewModel.ShowImageCommand.Execute(null);
            }

            // Activation comes before fitting, which calls the dialog's button handler directly
            // with null arguments.
            docWindow.Activate();
            //fit the image to visible window along the width
            (docWindow.Content as DocumentViewerImageDialog)!.FitToWidthButton_Click(null, null);
        }

        /// <summary>
        /// Returns the path when the dialog opens and null after showing an error popup if anything
        /// throws.
        /// </summary>
        private string ShowViewer(IClassLocatorResult result, string viewerImg)
        {
            try
            {
                var VisuPDFFilename = viewerImg;

                // A new empty Alternative is passed in place of a located result, so the viewer
                // opens the document without a result item.
                var dataContext = new DocumentViewerImageDialogViewModel(new Common.Structures.Alternative(), viewerImg, result.Document, Path.GetFileName(VisuPDFFilename));

                var dialog = new DocumentViewerImageDialog { DataContext = dataContext, Owner = (Window)Application.Current.Windows[0] };

                dialog.Show();
            }
            catch (Exception)
            {
                // Any exception during creation or display ends up as this popup.
                MessageHandler.SendPopupError(Properties.Resources.Message_DocumentViewer_Title, Properties.Resources.Message_Error_DocumentNotPDFOrImage);
                return null;
            }
            return viewerImg;
        }
    }
}
