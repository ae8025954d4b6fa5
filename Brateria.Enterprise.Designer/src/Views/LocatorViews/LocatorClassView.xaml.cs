/*
 * Code-behind for the class locator view that hands text, mouse and context-menu events to
 * CommonEventHandler and to the view model. Double-clicking a class result opens the document
 * viewer, or reuses the first open one. If that viewer shows a different file, the result's file
 * and OCR results are loaded into it. The viewer is then activated and its fit-to-width action is
 * triggered.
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
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows;
using Telerik.Windows.Controls;

using Alternative = Brateria.Enterprise.Common.Structures.Alternative;
using MessageHandler = Brateria.Enterprise.Common.UI.Gui.MessageHandler;

namespace Brateria.Enterprise.Designer.Views.LocatorViews;

/// <summary>
/// Interaction logic for LocatorClassView.xaml
/// </summary>
public partial class LocatorClassView : UserControl
{
    public LocatorClassView()
    {
        InitializeComponent();
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

    /// <summary>
    /// The DataContext is cast to BaseFormatLocatorViewModel, so this view's model must derive from
    /// it. Each text change sends the full text for pattern matching.
    /// </summary>
    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ((BaseFormatLocatorViewModel) DataContext).ShowMatchingPatterns(((TextBox) sender).Text);
    }

    private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
    {
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
    }

    private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
    {
        CommonEventHandler.GridContextMenu_Opening(DataContext, ((RadContextMenu)sender).UIElement as RadGridView, sender as RadContextMenu, e);
    }

    private void radGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // No selected row gives a null result, and the handler exits without opening anything.
        IClassLocatorResult result = ((LocatorClassResultViewModel)((RadGridView)sender).SelectedItem)?.Result;
        if (result == null)
        {
            return;
        }

        Window viewer = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
        string viewerImg = result.FileNameFull;
        if (viewer == null)
        {
            // A null return means the dialog could not be created and the error popup has already
            // been shown.
            viewerImg = ShowViewer(result, viewerImg);
            if (viewerImg == null)
            {
                return;
            }

            // The new dialog is shown modelessly, so it is found in the window list right after
            // ShowViewer returns.
            viewer = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
        }

        // The viewer's model is updated only when its current path differs ordinally from the
        // result's path. This avoids reloading a file that is already shown.
        if (!((viewer.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath.Equals(viewerImg))
        {
            DocumentViewerImageDialogViewModel viewmodel = ((DocumentViewerImageDialog)viewer.Content).DataContext as DocumentViewerImageDialogViewModel;
            viewmodel.ImgSrcPath = viewerImg;
            viewmodel.Header = Path.GetFileName(viewerImg);
            // Only the first media entry's results of type Ocr are passed on. A result with no
            // document sets OcrResults to null.
            viewmodel.OcrResults = result.Document?.Media.First().OcrResults.Where(p => p.ResultType == RecogResultTypes.Ocr).ToList();
            viewmodel.ShowImageCommand.Execute(null);
        }

        // Fit-to-width is called twice with null sender and arguments, so that handler has to
        // accept nulls.
        viewer.Activate();
        ((DocumentViewerImageDialog)viewer.Content).FitToWidthButton_Click(null, null);
        ((DocumentViewerImageDialog)viewer.Content).FitToWidthButton_Click(null, null);
    }

    private string ShowViewer(IClassLocatorResult result, string viewerImg)
    {
        try
        {
            string source = viewerImg;
            // Class results carry no alternative, so the viewer model gets a new empty Alternative
            // together with the result's document.
            DocumentViewerImageDialogViewModel viewModel = new DocumentViewerImageDialogViewModel(new Alternative(), viewerImg, result.Document, Path.GetFileName(source));
            DocumentViewerImageDialog dialog = new DocumentViewerImageDialog
                                                   {
                                                       DataContext = viewModel,
                                                       Owner = Application.Current.Windows[0]
                                                   };

            dialog.Show();
        }
        catch (Exception)
        {
            // Any exception while creating or showing the dialog is reported as a document that is
            // neither PDF nor image.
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
