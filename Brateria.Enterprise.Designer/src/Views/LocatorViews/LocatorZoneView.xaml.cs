/*
 * Code-behind for the zone locator view that passes text, grid and mouse-wheel events to shared
 * handlers or to the view model. A double-click in the results grid shows the test file's cleaned
 * image in the first open DocumentViewerImageDialog window, opening one through ShowViewer if none
 * exists. It then overlays each field's first-result alternatives as named zones.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews;

public partial class LocatorZoneView
{
    public LocatorZoneView()
    {
        InitializeComponent();
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }
    /// <summary>
    /// Each text change passes the box's full current text to the view model's pattern matching;
    /// the DataContext must be a BaseFormatLocatorViewModel or the cast throws.
    /// </summary>
    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ((BaseFormatLocatorViewModel)DataContext).ShowMatchingPatterns(((TextBox)sender).Text);
    }

    private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
    {
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
    }

    private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
    {
        CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as RadContextMenu).UIElement as RadGridView, sender as RadContextMenu, e);
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }

    private void RadGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var vm = DataContext as ZoneLocatorViewModel;
        var fieldResults = vm.FieldResults;
        Window? viewerWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
        var viewerImg = "";
        viewerImg = ((BaseLocatorViewModel)DataContext).TestFileName;

        var ext = Path.GetExtension(viewerImg).ToLower();
        // The viewer shows the cleaned copy next to the test file, with the extension lowercased:
        // docs\Scan.PDF becomes docs\Scan_cleaned.pdf.jpeg, while a.png becomes a_cleaned.png.
        viewerImg = Path.Combine(Path.GetDirectoryName(viewerImg), Path.GetFileNameWithoutExtension(viewerImg) + "_cleaned" + ext + (ext.Equals(".pdf") ? ".jpeg" : ""));

        if (viewerWindow == null)
        {
            viewerImg = ShowViewer(null, viewerImg);
            // A null path means ShowViewer failed and has already shown an error, so nothing more
            // is done.
            if (viewerImg == null)
            {
                return;
            }
            viewerWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
        }
        // The image, header and OCR results are replaced and the image redrawn only when the
        // viewer shows a different path; the same path skips the reload.
        if (!(((DocumentViewerImageDialog)viewerWindow.Content).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath.Equals(viewerImg))
        {
            var dialogVM = ((DocumentViewerImageDialog)viewerWindow.Content).DataContext as DocumentViewerImageDialogViewModel;
            dialogVM.ImgSrcPath = viewerImg;
            dialogVM.Header = Path.GetFileName(viewerImg);
            dialogVM.OcrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);
            dialogVM.ShowImageCommand.Execute(null);
        }

        viewerWindow.Activate();
        ((DocumentViewerImageDialog)viewerWindow.Content).FitToWidthButton_Click(null, null);

        // Zones is replaced with this fresh list, so earlier zones vanish, and a null FieldResults
        // leaves the viewer with none.
        var zonesToAdd = new List<SelectionZone>();

        if (fieldResults != null)
        {
            // Each field contributes every alternative in its first result set as a zone named
            // after the field; a field whose first set is null or empty adds nothing.
            for (var i = 0; i < fieldResults.Count; i++)
            {
                if (fieldResults[i].Results[0] != null && fieldResults[i].Results[0].Any())
                {
                    foreach (IAlternative? alternative in fieldResults[i].Results[0])
                    {
                        zonesToAdd.Add(new SelectionZone(0, 0, alternative) { ZoneName = fieldResults[i].Name });
                    }
                }
            }
        }
        (((DocumentViewerImageDialog)viewerWindow.Content).DataContext as DocumentViewerImageDialogViewModel).Zones = zonesToAdd;
    }

    /// <summary>
    /// Opens a new viewer for the given image and returns the same path. It returns null after
    /// showing an error popup if loading the OCR results, building the document or opening the
    /// window throws.
    /// </summary>
    private string ShowViewer(DataRowView result, string viewerImg)
    {
        try
        {
            var origImg = viewerImg;
            var ocrResults = OcrResultHandler.LoadOcrResults(viewerImg, true);
            var wf = new WorkflowDocument(Path.GetFileName(viewerImg), viewerImg);
            // The OCR results go onto the first media item of the wrapping document.
            wf.Media.First().OcrResults = ocrResults;

            var vm = new DocumentViewerImageDialogViewModel(new Alternative(), viewerImg, wf, Path.GetFileName(origImg));
            var dialog = new DocumentViewerImageDialog { DataContext = vm, Owner = Application.Current.Windows[0] };
            dialog.Show();
        }
        catch (Exception)
        {
            MessageHandler.SendPopupError(Properties.Resources.Message_DocumentViewer_Title, Properties.Resources.Message_Error_DocumentNotPDFOrImage);
            return null;
        }
        return viewerImg;
    }
}
