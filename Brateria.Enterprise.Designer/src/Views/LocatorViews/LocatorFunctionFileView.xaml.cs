/*
 * Code-behind for the function-file locator view. Typing in the text box asks the view model to
 * show matching patterns. Double-clicking a result row opens a document viewer dialog for that
 * result's file, or reuses one that is already open. The viewer gets the result's document, its
 * OCR-type recognition results and one selection zone per matched word. ShowViewer creates the
 * dialog only when none is open, after which the handler finds it among the application windows
 * and updates it in place. The remaining handlers forward to CommonEventHandler with the view's
 * DataContext.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorFunctionFileView.xaml
    /// </summary>
    public partial class LocatorFunctionFileView : UserControl
    {
        public LocatorFunctionFileView()
        {
            InitializeComponent();
        }

        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// This runs on every text change with the box's current text, so pattern matching runs per
        /// keystroke. DataContext must be a BaseFormatLocatorViewModel.
        /// </summary>
        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            (DataContext as BaseFormatLocatorViewModel).ShowMatchingPatterns((sender as TextBox).Text);
        }

        private void TextEditorStyleFieldValue_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
        }

        private void GridContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as Telerik.Windows.Controls.RadContextMenu).UIElement as Telerik.Windows.Controls.RadGridView, (sender as Telerik.Windows.Controls.RadContextMenu), e);
        }

        private void radGridViewResults_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Rows are LocatorFunctionFileResultViewModel items. No selection, or a row without a
            // Result, stops here.
            var result = ((sender as Telerik.Windows.Controls.RadGridView).SelectedItem as LocatorFunctionFileResultViewModel)?.Result;
            if (result == null)
            {
                return;
            }
            // The first open window hosting a DocumentViewerImageDialog is reused. The path comes
            // straight from the result's FileNameFull.
            Window dialogWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            var viewerImg = result.FileNameFull;

            if (dialogWindow == null)
            {
                viewerImg = ShowViewer(result, viewerImg);
                if (viewerImg == null)
                {
                    return;
                }
                dialogWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }
            // For a different path, the path, header and OCR results are replaced. The OCR results
            // come from the result's first media entry, filtered to RecogResultTypes.Ocr, instead
            // of being reloaded from disk. A result without a Document leaves OcrResults null.
            if (!((((dialogWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath).Equals(viewerImg)))
            {
                var viewModel = (((dialogWindow.Content as DocumentViewerImageDialog).DataContext) as DocumentViewerImageDialogViewModel);
                viewModel.ImgSrcPath = viewerImg;
                viewModel.Header = System.IO.Path.GetFileName(viewerImg);
                viewModel.OcrResults = result.Document?.Media.First().OcrResults.Where(p => p.ResultType == RecogResultTypes.Ocr).ToList();

                viewModel.ShowImageCommand.Execute(null);
            }
            // The dialog is activated and fitted to width here, and fitted again once the zones
            // are assigned.
            dialogWindow.Activate();
            (dialogWindow.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);

            List<SelectionZone> zones = new List<SelectionZone>();
            // Each matched word becomes a zone labelled with its own Value. For example, a matched
            // word with Value INV-001 gives a zone named INV-001.
            foreach (var alts in result.MatchedWords)
            {
                zones.Add(new SelectionZone(0, 0, alts) { ZoneName = alts.Value });
            }

            ((dialogWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).Zones = zones;
            (dialogWindow.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);
        }

        /// <summary>
        /// This passes the locator result's own Document to the viewer model rather than building a
        /// new WorkflowDocument. Any exception during construction or Show brings up the
        /// not-PDF-or-image popup and returns null. Otherwise the input path is returned unchanged.
        /// </summary>
        private string ShowViewer(Common.Interfaces.IFunctionFileLocatorResult result, string viewerImg)
        {
            try
            {
                var fullpath = viewerImg;
                DocumentViewerImageDialogViewModel viewModel = new DocumentViewerImageDialogViewModel(new Alternative(), viewerImg, result.Document, System.IO.Path.GetFileName(fullpath));

                DocumentViewerImageDialog documentViewerImageDialog = new DocumentViewerImageDialog
                {
                    DataContext = viewModel,
                    Owner = Application.Current.Windows[0]
                };
                // Show opens the dialog modelessly, so the caller can then find it among the
                // application windows.
                documentViewerImageDialog.Show();
            }
            catch (Exception)
            {
                MessageHandler.SendPopupError(Designer.Properties.Resources.Message_DocumentViewer_Title, Designer.Properties.Resources.Message_Error_DocumentNotPDFOrImage);
                return null;
            }
            return viewerImg;
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
