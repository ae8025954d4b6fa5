/*
 * Code-behind for a person locator view. It forwards mouse-wheel, editor-load, context-menu and
 * right-click events to CommonEventHandler, and on a double-click in the results grid it opens an
 * image viewer window for the clicked result or reuses an open one. The double-click handler looks
 * for an open window whose content is a DocumentViewerImageDialog. If there is none, ShowViewer
 * creates and shows one, and the handler then looks the window up again. It then loads the
 * result's file into the dialog's view model if the path differs, fits the image to width, and
 * passes the result's non-null alternatives as selection zones, along with a page index parsed
 * from the row's second column.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorPersonView.xaml
    /// </summary>
    public partial class LocatorPersonView : UserControl
    {
        public LocatorPersonView()
        {
            InitializeComponent();
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender,e);
        }
        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
        }

        private void GridContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // The menu's UIElement is the element the menu is attached to; if that is not a
            // RadGridView, the `as` cast passes null as the grid.
            CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as Telerik.Windows.Controls.RadContextMenu).UIElement as Telerik.Windows.Controls.RadGridView, sender as Telerik.Windows.Controls.RadContextMenu, e);
        }

        private void RadGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PersonLocatorViewModel viewmodel = DataContext as PersonLocatorViewModel;
            DataRowView rowview = ((Telerik.Windows.Controls.RadGridView)sender).SelectedItem as DataRowView;
            // The row's position in its source table is used as an index into Results, so the table
            // must list rows in the same order as Results.
            int currentPage = rowview == null ? -1 : rowview.Row.Table.Rows.IndexOf(rowview.Row);
            if (rowview == null)
            {
                return;
            }
            // Only the first matching window is used, so repeated double-clicks reuse one viewer
            // instead of opening more.
            Window window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            string viewerImg = viewmodel.Results[currentPage].FullPath;
            if (window == null)
            {
                // ShowViewer returns null after showing an error popup if building or showing the
                // dialog threw; in that case the handler stops here.
                viewerImg = ShowViewer(rowview, viewerImg);
                if (viewerImg == null)
                {
                    return;
                }
                // The window is looked up again because ShowViewer returns only the path, not the
                // window it created.
                window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }
            // The image, header and OCR results are reloaded only when the viewer shows a
            // different path. Double-clicking the row already on display skips the reload, but
            // zones and page index are still reset.
            if (!(((DocumentViewerImageDialog)window.Content).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath.Equals(viewerImg))
            {
                DocumentViewerImageDialogViewModel dataContext = (((DocumentViewerImageDialog)window.Content).DataContext as DocumentViewerImageDialogViewModel);
                dataContext.ImgSrcPath = viewerImg;
                dataContext.Header = Path.GetFileName(viewerImg);
                dataContext.OcrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);
                dataContext.ShowImageCommand.Execute(null);
            }

            window.Activate();
            (window.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);
            // Each non-null alternative becomes a zone named by its DescriptionValue, and null
            // entries are skipped. For example, alternatives [a, null, b] give two zones.
            List<SelectionZone> selectionArea = new List<SelectionZone>();
            List<IAlternative> list = viewmodel.Results[currentPage].Alternatives;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null)
                {
                    selectionArea.Add(new SelectionZone(0,0,list[i]){ ZoneName = list[i].DescriptionValue });
                }
            }
            (((DocumentViewerImageDialog)window.Content).DataContext as DocumentViewerImageDialogViewModel).Zones = selectionArea;
            (((DocumentViewerImageDialog)window.Content).DataContext as DocumentViewerImageDialogViewModel).PageIndex = int.Parse(rowview.Row.ItemArray[1].ToString());
        }

        /// <summary>
        /// Builds a WorkflowDocument from the row's first column and the file path, and attaches
        /// the OCR results to its first media item. It then wraps the document in a new view model
        /// and shows a dialog owned by the application's first window. It returns the unchanged
        /// path on success and null after any exception.
        /// </summary>
        private string ShowViewer(DataRowView result, string viewerImg)
        {
            try
            {
                string imgSrcNoFile = viewerImg;
                List<OcrResult> ocrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);
                WorkflowDocument wfDocument = new WorkflowDocument(result[0].ToString(), viewerImg);
                // If the document has no media, First() throws, and the catch turns that into the
                // same error popup.
                wfDocument.Media.First().OcrResults = ocrResults;
                DocumentViewerImageDialogViewModel docViewerVM = new DocumentViewerImageDialogViewModel(new Alternative(), viewerImg, wfDocument, Path.GetFileName(imgSrcNoFile));

                DocumentViewerImageDialog imageDialog = new DocumentViewerImageDialog
                {
                    DataContext = docViewerVM,
                    Owner = (Window)Application.Current.Windows[0]
                };

                // Show does not block, so the caller goes on to fill the dialog while it is
                // already open.
                imageDialog.Show();
            }
            catch (Exception)
            {
                MessageHandler.SendPopupError(Properties.Resources.Message_DocumentViewer_Title, Properties.Resources.Message_Error_DocumentNotPDFOrImage);
                return null;
            }
            return viewerImg;
        }
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
