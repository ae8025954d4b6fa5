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
    /// <summary>
    /// Interaction logic for LocatorTrainableView.xaml
    /// </summary>
    public partial class LocatorTrainableView : UserControl
    {
        /// <summary>
        /// Constructor to initialize the component
        /// Triggers when the data context was updated
        /// </summary>
        public LocatorTrainableView()
        {
            InitializeComponent();

            this.DataContextChanged += LocatorTrainableView_DataContextChanged;
        }

        /// <summary>
        /// Triggers when the data context has changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LocatorTrainableView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        
        /// <summary>
        /// Triggers when the user scrolls with the mouse wheel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// Triggers if a text in the textbox has changed
        /// Adjusts the data context
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as BaseFormatLocatorViewModel).ShowMatchingPatterns((sender as TextBox).Text);
        }

        /// <summary>
        /// Change the text editor to a texteditor with text binding
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, this.DataContext, "SelectedItemValue");
        }

        /// <summary>
        /// If the context menu of the grid will open
        /// Checks if the new row is selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            CommonEventHandler.GridContextMenu_Opening(this.DataContext, (sender as RadContextMenu).UIElement as RadGridView, sender as RadContextMenu, e);
        }

        /// <summary>
        /// Triggers if the user double clicks on the grid
        /// Opens the image viewer and sets the matches zone to mark them
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RadGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The data context must be a TrainableLocatorViewModel for the result lookups below.
            TrainableLocatorViewModel locatorViewModel = this.DataContext as TrainableLocatorViewModel;
            DataRowView rowView = (sender as RadGridView).SelectedItem as DataRowView;
            // The row's position in Items addresses Results, so the grid order must match the
            // order of Results.
            int index = (sender as RadGridView).Items.IndexOf(rowView);
            if (rowView == null )
            {
                return;
            }

            var viewerWindow = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.Content is DocumentViewerImageDialog);

            // The last entry of each result row carries the image path; the entries before it are
            // the per-field matches.
            string viewerImg = locatorViewModel.Results[index].Last().Value;

            if (viewerWindow == null)
            {
                // A null return means the dialog could not be built and the error popup was
                // already shown.
                viewerImg = this.ShowViewer(rowView, viewerImg);

                if (viewerImg == null)
                {
                    return;
                }

                // Look the window up again so the steps below work on the dialog just shown.
                viewerWindow = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }

            //Update the window
            if (!((viewerWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath.Equals(viewerImg))
            {
                // Only a different file triggers a reload, here with OCR results read from that
                // file.
                DocumentViewerImageDialogViewModel viewerVM = (viewerWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel;
                viewerVM.ImgSrcPath = viewerImg;
                viewerVM.Header = System.IO.Path.GetFileName(viewerImg);
                viewerVM.OcrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);
                viewerVM.ShowImageCommand.Execute(null);
            }

            viewerWindow.Activate();
            (viewerWindow.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);

            // Zones are handed to the viewer's view model here rather than through ShowZones,
            // after the fit to width.
            List<SelectionZone> zones = new List<SelectionZone>();
            List<IAlternative> results = locatorViewModel.Results[index];

            // The last entry is skipped because it holds the path; with four entries, entries 0 to
            // 2 become zones named after Fields[0] to Fields[2].
            for (int i = 0; i < results.Count - 1; i++)
            {
                // A null entry is a field without a match and gets no zone, but i still indexes
                // Fields so the names stay aligned.
                if (results[i] != null)
                {
                    zones.Add(new SelectionZone(0, 0, results[i])
                    {
                        ZoneName = locatorViewModel.Fields[i].Name
                    });
                }
            }

            (((viewerWindow.Content) as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).Zones = zones;

        }

        /// <summary>
        /// Opens the document viewer dialog
        /// </summary>
        /// <param name="result"> The current test result</param>
        /// <param name="viewerImg">The path to the image which will showen in the document viewer</param>
        /// <returns>The path to the document</returns>
        private string ShowViewer(DataRowView result, string viewerImg)
        {
            try
            {
                string fileName = viewerImg;
                // OCR results are loaded up front and attached to the first media of a document
                // built from the row.
                List<OcrResult> OcrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);
                // The row's first column becomes the document's first constructor argument.
                WorkflowDocument document = new WorkflowDocument((result[0]).ToString(), viewerImg);
                document.Media.First().OcrResults = OcrResults;

                // An empty Alternative is passed; the zones are set by the caller once the dialog
                // is open.
                DocumentViewerImageDialogViewModel viewerViewModel = new DocumentViewerImageDialogViewModel(new Alternative(), viewerImg, document, System.IO.Path.GetFileName(fileName));
                DocumentViewerImageDialog documentViewerImageDialog = new DocumentViewerImageDialog
                {
                    DataContext = viewerViewModel,
                    Owner = System.Windows.Application.Current.Windows[0]
                };
                // Non-modal, so later double-clicks find and reuse this window.
                documentViewerImageDialog.Show();
            }
            catch (Exception)
            {
                // Any failure while loading or building is reported as an unsupported document,
                // and null tells the caller to stop.
                MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_DocumentViewer_Title, Brateria.Enterprise.Designer.Properties.Resources.Message_Error_DocumentNotPDFOrImage);
                return null;
            }
            return viewerImg;
        }

        /// <summary>
        /// If the user right clicks on a text editor style an empty textbox will set into the data context
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, this.DataContext);
        }
    }
}
