/*
 * Code-behind for the test results grid. Double-clicking a row shows that row's file with its OCR
 * results in a document viewer, reusing an open viewer when there is one. Column generation hides
 * bookkeeping columns and styles the rest.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Common.UI.Gui;


namespace Brateria.Enterprise.Designer.Views.MainViews
{
    /// <summary>
    /// Interaction logic for TestResultsView.xaml
    /// </summary>
    public partial class TestResultsView : UserControl
    {
        public TestResultsView()
        {
            InitializeComponent();
        }

        private void RadGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView data = (sender as RadGridView).SelectedItem as DataRowView;
            // A double-click that leaves no row selected does nothing.
            if (data == null) { return; }

            // An open viewer window is searched for so one viewer is reused across double-clicks.
            Window viewer = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);

            #region Get File-Path
            string file = "";

            // A first column named Confidence marks locator results, which all use the locator
            // view model's single test file. Other rows hold the file name in column 0 and the
            // folder five columns from the end, so with 9 columns the folder comes from column 4.
            if (data.Row.Table.Columns[0].ColumnName.Equals("Confidence"))
                file = (DataContext as BaseLocatorViewModel).TestFileName;

            else
                file = Path.Combine(data[data.Row.Table.Columns.Count - 5].ToString(), data[0].ToString()); 
            #endregion Get File-Path

            if (viewer == null)
            {
                // ShowViewer returns null after it has already shown an error popup, so the
                // handler stops here.
                file = ShowViewer(data, file);
                if (file == null) { return; }

                viewer = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }

            // The viewer is reloaded only when it shows a different file, so repeated clicks on
            // the same row do not reload the image and OCR results.
            if ((viewer.Content as DocumentViewerImageDialog).DataContext is DocumentViewerImageDialogViewModel vm_viewer &&
               !vm_viewer.ImgSrcPath.Equals(file))
            {
                vm_viewer.ImgSrcPath = file;
                vm_viewer.Header = Path.GetFileName(file);
                vm_viewer.OcrResults = OcrResultHandler.LoadOcrResults(file, true);
                vm_viewer.ShowImageCommand.Execute(null);
            }

            viewer.Activate();
            (viewer.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);

            // An empty list replaces any zones left over from the previous document.
            var zones = new System.Collections.Generic.List<Helper_Classes.SelectionZone>();
            (((DocumentViewerImageDialog)viewer.Content).DataContext as DocumentViewerImageDialogViewModel).Zones = zones;
        }

        /// <summary>
        /// Builds a workflow document named after the row's first column, loads the file's OCR
        /// results into it, and opens a new viewer owned by the application's first window. Returns
        /// the given path, or null after an error popup if any step throws.
        /// </summary>
        private string ShowViewer(DataRowView result, string viewerImg)
        {
            #region Open Viewer

            try
            {
                string path = viewerImg;

                var ocrResults = Helper_Classes.OcrResultHandler.LoadOcrResults(viewerImg, true);
                var workflowDoc = new WorkflowDocument(result[0].ToString(), viewerImg);
                workflowDoc.Media.First().OcrResults = ocrResults;

                DocumentViewerImageDialogViewModel vm_viewer = new DocumentViewerImageDialogViewModel(new Brateria.Enterprise.Common.Structures.Alternative(), viewerImg, workflowDoc, Path.GetFileName(path));
                var viewer = new DocumentViewerImageDialog { DataContext = vm_viewer, Owner = (Window)Application.Current.Windows[0] };
                viewer.Show();
            }
            catch (System.Exception)
            {
                MessageHandler.SendPopupError(Properties.Resources.Message_DocumentViewer_Title, Properties.Resources.Message_Error_DocumentNotPDFOrImage);
                return null;
            }

            #endregion Open Viewer

            return viewerImg;
        }

        private void radGridViewResults_AutoGeneratingColumn(object sender, Telerik.Windows.Controls.GridViewAutoGeneratingColumnEventArgs e)
        {
            // These five columns are hidden. Every other generated column gets the "selector"
            // style selector from the grid's resources.
            if (e.Column.Header.Equals("IsValid")
                || e.Column.Header.Equals("CEDirectory")
                || e.Column.Header.Equals("IsMatching")
                || e.Column.Header.Equals("IsFoundMatch")
                || e.Column.Header.Equals("IndexOrg")) { e.Column.IsVisible = false; }
            else
                e.Column.CellStyleSelector = radGridViewResults.Resources["selector"] as StyleSelector;
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
        }
    }
}
