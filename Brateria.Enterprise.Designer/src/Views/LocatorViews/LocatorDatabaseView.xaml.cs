/*
 * Code-behind for a locator results grid. Double-clicking a row opens an image viewer dialog, or
 * reuses one that is already open, shows the row's image in it and overlays zones built from the
 * field alternatives of the matching locator result. The row's last column holds the index into
 * the view model's DatabaseLocator.Results. The image path is either the view model's TestFileName
 * or a directory column joined with the row's first cell. ShowViewer creates the dialog only when
 * none is open, and the handler then finds it again among the application windows. Other handlers
 * forward to CommonEventHandler, and column generation hides five named columns.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorDatabaseView.xaml
    /// </summary>
    public partial class LocatorDatabaseView : UserControl
    {
        public LocatorDatabaseView()
        {
            InitializeComponent();
        }

        private void LocatorDatabaseView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        private void RadGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DatabaseLocatorViewModel model = DataContext as DatabaseLocatorViewModel;
            DataRowView resultRow = (sender as RadGridView).SelectedItem as DataRowView;

            if (resultRow == null)
            {
                return;
            }

            // The last column of the row holds the result index as text. For example, a value of
            // "3" selects Results[3], so that column must stay last in the table behind the grid.
            var index = int.Parse(resultRow.Row[resultRow.Row.Table.Columns.Count - 1].ToString());
            // The null-conditional leaves fieldRes null when that result entry is null, and that
            // skips zone building below.
            var fieldRes = model.DatabaseLocator.Results[index]?.Fields;

            // This finds an open viewer by the content type of each application window, so
            // repeated double-clicks reuse one dialog.
            Window dialogWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            var viewerImg = "";
            // Rows whose first column is named Confidence all point at the view model's
            // TestFileName. Any other row joins column Count - 5 with its first cell; with 10
            // columns that is column 5.
            if (resultRow.Row.Table.Columns[0].ColumnName.Equals("Confidence"))
            {
                viewerImg = model.TestFileName;
            } 
            else
            {
                viewerImg = Path.Combine(resultRow[resultRow.Row.Table.Columns.Count - 5].ToString(), resultRow[0].ToString());
            }

            // With no viewer open, ShowViewer creates one. A null return means it failed and has
            // already shown an error. Otherwise the new window is found the same way as above.
            if (dialogWindow == null)
            {
                viewerImg = ShowViewer(resultRow, viewerImg);
                if (viewerImg == null)
                {
                    return;
                }
                dialogWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }
            // The dialog reloads only when it shows a different path, so double-clicking several
            // rows of the same file keeps the current image.
            if (!((((dialogWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath).Equals(viewerImg)))
            {
                var viewModel = (((dialogWindow.Content as DocumentViewerImageDialog).DataContext) as DocumentViewerImageDialogViewModel);
                viewModel.ImgSrcPath = viewerImg;
                viewModel.Header = Path.GetFileName(viewerImg);
                // OCR results are reloaded from the image path, and the path, header and results
                // are all set before ShowImageCommand runs.
                viewModel.OcrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);

                viewModel.ShowImageCommand.Execute(null);
            }
            // New and reused dialogs alike are brought to the front and fitted to width.
            dialogWindow.Activate();
            (dialogWindow.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);

            // Each alternative of each result field becomes one zone. Result field i is named by
            // DatabaseLocator.Fields[i], so both lists must line up by position. The finished list
            // replaces the dialog's zones, even when it is empty.
            List<SelectionZone> zones = new List<SelectionZone>();
            if (fieldRes != null)
            {
                for (int i = 0; i < fieldRes.Count; i++)
                {
                    // Alternatives may be null. In that case ?.Any() yields null, which
                    // GetValueOrDefault turns into false.
                    if ((fieldRes[i].Alternatives?.Any()).GetValueOrDefault())
                    {
                        foreach (var alt in fieldRes[i].Alternatives)
                        {
                            zones.Add(new SelectionZone(0, 0, alt) { ZoneName = model.DatabaseLocator.Fields[i].Name });
                        }
                    }

                }
            }
            
            ((dialogWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).Zones = zones;
        }

        /// <summary>
        /// This wraps the image in a WorkflowDocument named by the row's first cell, attaches OCR
        /// results loaded from the path to its first media entry, and shows a viewer owned by the
        /// application's first window. Any exception shows the not-PDF-or-image popup and returns
        /// null. On success the path comes back unchanged.
        /// </summary>
        private string ShowViewer(DataRowView result, string viewerImg)
        {
            try
            {
                var fullpath = viewerImg;
                var ocrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);
                var doc = new WorkflowDocument(result[0].ToString(), viewerImg);
                doc.Media.First().OcrResults = ocrResults;

                var viewModel = new DocumentViewerImageDialogViewModel(new Alternative(), viewerImg, doc,Path.GetFileName(fullpath));
                DocumentViewerImageDialog documentViewerImageDialog = new DocumentViewerImageDialog
                {
                    DataContext = viewModel,
                    Owner = Application.Current.Windows[0]
                };
                // Show keeps the dialog modeless, so the grid stays usable and later double-clicks
                // find this window.
                documentViewerImageDialog.Show();
            }
            catch (Exception)
            {
                MessageHandler.SendPopupError(Designer.Properties.Resources.Message_DocumentViewer_Title, Designer.Properties.Resources.Message_Error_DocumentNotPDFOrImage);
                return null;
            }
            return viewerImg;
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }

        /// <summary>
        /// Hiding removes a column only from display. The DataRow still holds it, and the
        /// double-click handler reads columns by position, including hidden ones. Every visible
        /// column gets the grid's "selector" style selector.
        /// </summary>
        private void radGridViewResults_AutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e)
        {
            if (e.Column.Header.Equals("IsFound") || e.Column.Header.Equals("CEDirectory") || e.Column.Header.Equals("IsMatching") || e.Column.Header.Equals("IsFoundMatch") || e.Column.Header.Equals("IndexOrg"))
            {
                e.Column.IsVisible = false;
                return;
            }
            e.Column.CellStyleSelector = radGridViewResults.Resources["selector"] as StyleSelector;
        }
    }
}
