/*
 * Code-behind for a WPF user control that lists invoice locator results. Mouse wheel and text
 * editor load events are handed to shared handlers. Double-clicking a result row opens or reuses a
 * document image viewer window, loads the row's file and OCR results into it, and gives it one
 * highlight zone for each invoice field that was located. The viewer is found by scanning the
 * application's open windows for one whose content is the image dialog, and the first match is
 * reused.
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
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;

namespace Brateria.Enterprise.Designer.Views.LocatorViews {
  /// <summary>
  ///   Interaction logic for LocatorInvoiceView.xaml
  /// </summary>
  public partial class LocatorInvoiceView : UserControl {
    public LocatorInvoiceView() {
      InitializeComponent();
    }

    #region user control event handlers

    /// <summary>
    ///   disable scroll mouse wheel when pointer is not in scroll content
    /// </summary>
    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e) {
      CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

    private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e) {
      // The helper gets the view's current DataContext and the property name as a plain string, so
      // renaming that view model property also means changing this literal.
      CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
    }

    private void radGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
      // If the sender is not a RadGridView, or the selected row is not a
      // LocatorInvoiceResultViewModel, the chain yields null and the handler returns at the null
      // check.
      var selectedItem = (sender as Telerik.Windows.Controls.RadGridView)?.SelectedItem as LocatorInvoiceResultViewModel;
      var rowSelected  = selectedItem?.Result;
      if (rowSelected is null) return;

      // This looks for an already open viewer first, so repeated double-clicks reuse one window
      // instead of opening another.
      var findWindow =
        Application.Current.Windows.OfType<Window>()
          .FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
      var viewerImg = rowSelected.FileNameFull;

      if (findWindow is null) {
        // ShowViewer returns null after it has shown an error popup, and then nothing more
        // happens. It does not return the window it created, so the window search is repeated to
        // pick up the new one.
        viewerImg = ShowViewer(rowSelected, viewerImg);
        if (viewerImg is null) return;
        findWindow =
          Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
      }

      // This assumes the found window's content is the image dialog and that its DataContext is
      // the matching view model.
      var dialog = (findWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel;

      // set image source
      if (!dialog.ImgSrcPath.Equals(viewerImg)) {
        // The image, header and OCR results are reloaded only when the path differs. A second row
        // from the same file keeps the loaded image, and only its zones are replaced below.
        dialog.ImgSrcPath  = viewerImg;
        dialog.Header      = Path.GetFileName(viewerImg);
        // The OCR results are taken from the first media entry of the document and filtered to
        // Ocr-type results. A null Document leaves OcrResults null.
        dialog.OcrResults  = rowSelected.Document?.Media.First().OcrResults.Where(p => p.ResultType == RecogResultTypes.Ocr)
                                        .ToList();
        dialog.ShowImageCommand.Execute(null);
      }

      findWindow.Activate();

      // A zone is added only for a field whose Line is non-null, and each zone is named after its
      // property. For example, a row with only InvoiceNumber and Total located gives two zones,
      // "InvoiceNumber" then "Total", in the order of the checks below.
      var zones = new List<SelectionZone>();
      if (rowSelected.Cost1?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.Cost1) { ZoneName        = "Cost1" });
      if (rowSelected.Cost2?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.Cost2) { ZoneName        = "Cost2" });
      if (rowSelected.Discount?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.Discount) { ZoneName     = "Discount" });
      if (rowSelected.InvoiceDate?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.InvoiceDate) { ZoneName  = "InvoiceDate" });
      if (rowSelected.InvoiceNumber?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.InvoiceNumber) { ZoneName = "InvoiceNumber" });
      if (rowSelected.NetAmount0?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.NetAmount0) { ZoneName = "NetAmount0" });
      if (rowSelected.NetAmount1?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.NetAmount1) { ZoneName = "NetAmount1" });
      if (rowSelected.NetAmount2?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.NetAmount2) { ZoneName = "NetAmount2" });
      if (rowSelected.NetAmount3?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.NetAmount3) { ZoneName = "NetAmount3" });
      if (rowSelected.NetAmount4?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.NetAmount4) { ZoneName = "NetAmount4" });
      if (rowSelected.TaxAmount1?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxAmount1) { ZoneName = "TaxAmount1" });
      if (rowSelected.TaxAmount2?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxAmount2) { ZoneName = "TaxAmount2" });
      if (rowSelected.TaxAmount3?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxAmount3) { ZoneName = "TaxAmount3" });
      if (rowSelected.TaxAmount4?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxAmount4) { ZoneName = "TaxAmount4" });
      if (rowSelected.TaxRate1?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxRate1) { ZoneName    = "TaxRate1" });
      if (rowSelected.TaxRate2?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxRate2) { ZoneName    = "TaxRate2" });
      if (rowSelected.TaxRate3?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxRate3) { ZoneName    = "TaxRate3" });
      if (rowSelected.TaxRate4?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxRate4) { ZoneName    = "TaxRate4" });
      if (rowSelected.TaxTotal?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.TaxTotal) { ZoneName    = "TaxTotal" });
      if (rowSelected.Total?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.Total) { ZoneName        = "Total" });
      if (rowSelected.SubTotal?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.SubTotal) { ZoneName     = "SubTotal" });
      if (rowSelected.Currency?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.Currency) { ZoneName     = "Currency" });
      if (rowSelected.InvoiceType?.Line != null)
        zones.Add(new SelectionZone(0, 0, rowSelected.InvoiceType) { ZoneName = "InvoiceType" });

      var vmodel = (findWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel;
      // The previous zone list is replaced, not merged, and the fit-to-width handler is then
      // invoked directly with null arguments to refit the view.
      vmodel.Zones = zones;
      (findWindow.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);
    }

    #endregion

    /// <summary>
    /// This builds the viewer's view model from a new Alternative, the file path, the result's
    /// document and the file name as a header. The window's owner is the first application window,
    /// and it is shown non-modally. Any exception while doing so shows an error popup and returns
    /// null. On success it returns the path unchanged.
    /// </summary>
    private string ShowViewer(IInvoiceLocatorResult result, string viewerImg) {
      try {
        var imgFile = viewerImg;
        var dialog = new DocumentViewerImageDialogViewModel(new Alternative(), viewerImg, result.Document,
                                                            Path.GetFileName(imgFile));
        var view = new DocumentViewerImageDialog {
                                                   DataContext = dialog,
                                                   Owner = Application.Current.Windows[0] as Window
                                                 };
        // Show does not block, so control returns to the double-click handler while the window
        // stays open.
        view.Show();
      } catch (Exception) {
        MessageHandler.SendPopupError(Properties.Resources.Message_DocumentViewer_Title,
                                      Properties.Resources.Message_Error_DocumentNotPDFOrImage);
        return null;
      }
      return viewerImg;
    }

  }
}
