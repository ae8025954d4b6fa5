/*
 * Code-behind for the mail header locator view. Most handlers pass grid, text-box and mouse events
 * on to shared CommonEventHandler helpers or to the view model. A double-click on the results grid
 * shows the test file in a document viewer. The handler looks for an open window whose content is
 * a DocumentViewerImageDialog; if there is none, ShowViewer opens one, and a null return from
 * ShowViewer stops the handler. It then swaps the viewer's image only when the path differs, and
 * marks the non-null address and name parts of every result as selection zones.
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
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    public partial class LocatorMailHeaderView : UserControl
    {
        public LocatorMailHeaderView()
        {
            InitializeComponent();
        }

        void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Mouse wheel handling is left entirely to the shared helper.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// Each change passes the whole current text, not just the typed character, to
        /// ShowMatchingPatterns.
        /// </summary>
        void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as BaseFormatLocatorViewModel).ShowMatchingPatterns((sender as TextBox).Text);
        }

        void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            // The property name is passed as a string through nameof, so renaming
            // SelectedItemValue keeps this call in step.
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, nameof(BaseFormatLocatorViewModel.SelectedItemValue));
        }

        void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            // The grid is found through the menu's UIElement, the element the menu was opened on,
            // cast to RadGridView.
            CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as RadContextMenu).UIElement as RadGridView, sender as RadContextMenu, e);
        }

        void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }

        void radGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // This handler reads TestFileName, TestDocument and Results from the view model.
            var viewmodel = (DataContext as MailHeaderLocatorViewModel);
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            // The whole test file is shown whichever row was double-clicked, since the selected
            // row is never read.
            string imgPath = viewmodel.TestFileName;

            if (window == null)
            {
                // ShowViewer hands back the same path on success and null on failure, in which
                // case there is no viewer to update.
                imgPath = ShowViewer(null, imgPath);
                if (imgPath == null) return;
                // The search is repeated so that window refers to the dialog just opened.
                window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }

            // When the open viewer already shows this path, the image and OCR results are not
            // reloaded.
            if (!((window.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath.Equals(imgPath))
            {
                DocumentViewerImageDialogViewModel dialogViewModel = (window.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel;

                dialogViewModel.ImgSrcPath = imgPath;
                dialogViewModel.Header = Path.GetFileName(imgPath);
                // Only OCR-type results of the first media item are passed on; if TestDocument is
                // null, the null-conditional sets OcrResults to null.
                dialogViewModel.OcrResults = viewmodel.TestDocument?.Media.First().OcrResults.Where(p => p.ResultType == RecogResultTypes.Ocr).ToList();
                // The command runs last, once path, header and OCR results are in place.
                dialogViewModel.ShowImageCommand.Execute(null);
            }

            window.Activate();
            (window.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);

            // Zones are rebuilt on every click and replace the viewer's previous list as a whole.
            // Each result gives up to four zones, named after the result property; a result with
            // only MailAddress and NamePart1 set yields two.
            var zones = new List<SelectionZone>();
            foreach (var res in viewmodel.Results)
            {
                if (res.MailAddress != null)
                    zones.Add(new SelectionZone(0, 0, res.MailAddress) { ZoneName = nameof(MailHeaderLocatorResult.MailAddress) });
                if (res.NamePart1 != null)
                    zones.Add(new SelectionZone(0, 0, res.NamePart1) { ZoneName = nameof(MailHeaderLocatorResult.NamePart1) });
                if (res.NamePart2 != null)
                    zones.Add(new SelectionZone(0, 0, res.NamePart2) { ZoneName = nameof(MailHeaderLocatorResult.NamePart2) });
                if (res.NamePart3 != null)
                    zones.Add(new SelectionZone(0, 0, res.NamePart3) { ZoneName = nameof(MailHeaderLocatorResult.NamePart3) });
            }
            ((window.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).Zones = zones;

            (window.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);
        }

        /// <summary>
        /// Creates the viewer with an empty Alternative, the given image path, the view model's
        /// TestDocument and the file name as header, owned by the first application window. Any
        /// exception while building or showing it becomes an error popup, and the method returns
        /// null.
        /// </summary>
        string ShowViewer(IMailHeaderLocatorResult result, string viewerImg)
        {
            try
            {
                var mainViewModel = (DataContext as MailHeaderLocatorViewModel);

                string viewerImgPath = viewerImg;
                var viewModelDocViewerImgDialog = new DocumentViewerImageDialogViewModel(
                    new Alternative() { },
                    viewerImg,
                    mainViewModel.TestDocument,
                    Path.GetFileName(viewerImgPath)
                    );

                DocumentViewerImageDialog dialog = new DocumentViewerImageDialog()
                {
                    DataContext = viewModelDocViewerImgDialog,
                    Owner = Application.Current.Windows[0]
                };
                // Show opens the viewer without blocking, so the locator view stays usable.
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
}
