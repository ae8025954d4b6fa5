/*
 * Code-behind for the format locator view that hands most UI events to the shared
 * CommonEventHandler and to the view's BaseFormatLocatorViewModel. Double-clicking a result row
 * opens or reuses one document viewer window. If the viewer shows a different file, the row's file
 * and OCR results are loaded into it, and then the alternative is marked with a selection zone.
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
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows;
using Telerik.Windows.Controls;

using MessageHandler = Brateria.Enterprise.Common.UI.Gui.MessageHandler;

namespace Brateria.Enterprise.Designer.Views.LocatorViews;

/// <summary>
/// Interaction logic for FormatLocatorView.xaml
/// </summary>
public partial class FormatLocatorView : UserControl
{
    public FormatLocatorView()
    {
        InitializeComponent();
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

    /// <summary>
    /// Runs on every keystroke and passes the whole current text to the view model's pattern
    /// matching. The DataContext must be a BaseFormatLocatorViewModel, or the cast throws.
    /// </summary>
    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ((BaseFormatLocatorViewModel) DataContext).ShowMatchingPatterns(((TextBox) sender).Text);
    }

    private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
    {
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
    }

    /// <summary>
    /// The menu's UIElement is passed as a RadGridView, which is null when the menu is attached to
    /// any other element.
    /// </summary>
    private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
    {
        CommonEventHandler.GridContextMenu_Opening(DataContext, ((RadContextMenu)sender).UIElement as RadGridView, sender as RadContextMenu, e);
    }

    private void radGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The null-conditional gives null when no row is selected, so the double-click does
        // nothing.
        IAlternative alternative = ((LocatorFormatResultViewModel)((RadGridView)sender).SelectedItem)?.Alternative;
        if (alternative == null)
        {
            return;
        }

        Window viewer = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
        string viewerImg = alternative.FileNameFull;
        if (viewer == null)
        {
            viewerImg = ShowViewer(alternative, viewerImg);
            if (viewerImg == null)
            {
                return;
            }

            // ShowViewer opens the dialog modelessly, so it is already in the application's window
            // list and can be looked up again here.
            viewer = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
        }

        // String.Equals compares ordinally, so the image is reloaded only when the path differs
        // from the one shown, including by letter case.
        if (!((viewer.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath.Equals(viewerImg))
        {
            DocumentViewerImageDialogViewModel viewmodel = ((DocumentViewerImageDialog)viewer.Content).DataContext as DocumentViewerImageDialogViewModel;
            viewmodel.ImgSrcPath = viewerImg;
            viewmodel.Header = Path.GetFileName(viewerImg);
            // OCR results come only from the first media entry and are filtered to the Ocr type. A
            // result without a document leaves OcrResults null.
            viewmodel.OcrResults = alternative.Document?.Media.First().OcrResults.Where(p => p.ResultType == RecogResultTypes.Ocr).ToList();
            viewmodel.ShowImageCommand.Execute(null);
        }

        viewer.Activate();
        // On every double-click this replaces any earlier zones with a single zone for this
        // alternative.
        List<SelectionZone> zones = new List<SelectionZone>{new(0, 0, alternative)};
        ((DocumentViewerImageDialogViewModel)((DocumentViewerImageDialog)viewer.Content).DataContext).Zones = zones;
    }

    /// <summary>
    /// Returns the path unchanged on success. If building or showing the dialog throws, it shows an
    /// error popup and returns null, which tells the caller to stop.
    /// </summary>
    private string ShowViewer(IAlternative result, string viewerImg)
    {
        try
        {
            string source = viewerImg;
            DocumentViewerImageDialogViewModel viewModel = new DocumentViewerImageDialogViewModel(result, viewerImg, result.Document, Path.GetFileName(source));
            DocumentViewerImageDialog dialog = new DocumentViewerImageDialog
            {
                DataContext = viewModel,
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

    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
