/*
 * Code-behind for the NLP locator view, forwarding shared events to CommonEventHandler and the
 * view model. A double-click on a result row takes the row's position among the grid items and
 * uses it to index viewmodel.Results. In that list, the last entry holds the image path and the
 * earlier entries become named selection zones. If no viewer window is open, ShowViewer builds one
 * around a new WorkflowDocument with OCR results loaded from the image path. A null return from
 * ShowViewer ends the handler.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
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
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    public partial class LocatorNlpView : UserControl
    {
        public LocatorNlpView()
        {
            InitializeComponent();
        }

        void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as BaseFormatLocatorViewModel).ShowMatchingPatterns((sender as TextBox).Text);
        }

        void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, nameof(BaseFormatLocatorViewModel.SelectedItemValue));
        }

        void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as RadContextMenu).UIElement as RadGridView, sender as RadContextMenu, e);
        }

        void RadGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var viewmodel = (DataContext as NlpLocatorViewModel);
            // The row's position in the grid is taken to match the same position in
            // viewmodel.Results.
            DataRowView item = ((sender as RadGridView).SelectedItem as DataRowView);
            int index = (sender as RadGridView).Items.IndexOf(item);
            // With no selected row the handler stops here, before anything reads Results.
            if (item == null) return;

            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            // The last entry's Value is the image path; for a result of three entries, entries 0
            // and 1 become zones and entry 2 supplies the path.
            string imgPath = viewmodel.Results[index].Last().Value;

            if (window == null)
            {
                imgPath = ShowViewer(item, imgPath);
                if (imgPath == null) return;
                window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }

            if (!((window.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath.Equals(imgPath))
            {
                DocumentViewerImageDialogViewModel dialogViewModel = (window.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel;

                dialogViewModel.ImgSrcPath = imgPath;
                dialogViewModel.Header = Path.GetFileName(imgPath);
                // OCR results are loaded again from the new path through OcrResultHandler.
                dialogViewModel.OcrResults = OcrResultHandler.LoadOcrResults(imgPath, true);
                dialogViewModel.ShowImageCommand.Execute(null);
            }

            // The viewer is brought to the front and fitted to width before the zones are set.
            window.Activate();
            (window.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);

            var zones = new List<SelectionZone>();
            var result = viewmodel.Results[index];
            // The bound Count - 1 leaves out the final entry, which holds the path and is not a
            // zone.
            for (int i = 0; i < result.Count - 1; i++)
            {
                // Null entries give no zone, and each zone is named by its entry's
                // DescriptionValue.
                if (result[i] != null)
                    zones.Add(new SelectionZone(0, 0, result[i]) { ZoneName = result[i].DescriptionValue });
            }
            ((window.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).Zones = zones;
        }

        /// <summary>
        /// Builds a WorkflowDocument from the row's first column and the image path, and attaches
        /// OCR results to its first media item. Any exception gives an error popup and a null
        /// return; on success the path comes back unchanged.
        /// </summary>
        string ShowViewer(DataRowView result, string viewerImg)
        {
            try
            {
                string viewerImgPath = viewerImg;
                var ocrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);
                WorkflowDocument document = new WorkflowDocument(result[0].ToString(), viewerImg);
                document.Media.First().OcrResults = ocrResults;
                var viewModelDocViewerImgDialog = new DocumentViewerImageDialogViewModel(
                    new Alternative() { },
                    viewerImg,
                    document,
                    Path.GetFileName(viewerImgPath)
                    );

                DocumentViewerImageDialog dialog = new DocumentViewerImageDialog()
                {
                    DataContext = viewModelDocViewerImgDialog,
                    Owner = Application.Current.Windows[0]
                };
                dialog.Show();
            }
            catch (Exception)
            {
                MessageHandler.SendPopupError(Properties.Resources.Message_DocumentViewer_Title, Properties.Resources.Message_Error_DocumentNotPDFOrImage);
                return null;
            }
            return viewerImg;
        }

        void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicks go to the shared helper together with the current DataContext.
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
