using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorTableView.xaml
    /// </summary>
    public partial class LocatorTableView : UserControl
    {
        /// <summary>
        /// Constructor to initialize the component
        /// Triggers when the data context was updated
        /// </summary>
        public LocatorTableView()
        {
            InitializeComponent();

            // Columns depend on the view model's headers, so they are built each time the data
            // context is set rather than at construction.
            this.DataContextChanged += LocatorTableView_DataContextChanged;
        }

        /// <summary>
        /// Triggers when the data context has changed
        /// Builds the columns of the results grid from the locators data context
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LocatorTableView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The data context must be a TableLocatorViewModel here; any other type leaves this
            // null and no columns are built.
            TableLocatorViewModel locatorViewModel = this.DataContext as TableLocatorViewModel;
            radGridViewResults.Columns.Clear();
            if (locatorViewModel == null)
            {
                return;
            }
            int index = 0;
            foreach (GridHeader header in locatorViewModel.GridHeaders)
            {
                GridViewDataColumn dataColumn = new GridViewDataColumn();
                // Each column binds by header position, so the third header binds to "Values[2]";
                // TwoWay lets cell edits write back into that slot of the row.
                dataColumn.DataMemberBinding = new Binding($"Values[" + (index++) + "]")
                {
                    Mode = BindingMode.TwoWay
                };
                dataColumn.Header = header.Label;
                // Hidden headers still get a column, which keeps the index in step with the
                // positions in Values.
                dataColumn.IsVisible = header.IsVisible;
                dataColumn.MinWidth = 100;

                radGridViewResults.Columns.Add(dataColumn);
            }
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
            // The property is named as a string and must match the view model property.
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
            // The menu's UIElement is the grid it is attached to, so the shared handler gets the
            // grid that raised the menu.
            CommonEventHandler.GridContextMenu_Opening(this.DataContext, (sender as RadContextMenu).UIElement as RadGridView, sender as RadContextMenu, e);
        }

        /// <summary>
        /// Triggers if the user double clicks on the grid
        /// Opens the image viewer and sets the matches zone to mark them
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void radGridViewResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // No selection, or a row that is not an IAlternative, leaves this null and nothing
            // opens.
            IAlternative current = (sender as RadGridView).SelectedItem as IAlternative;
            
            if (current == null)
            {
                return;
            }

            // At most one viewer is reused: the first open window whose content is a
            // DocumentViewerImageDialog.
            var viewerWindow = System.Windows.Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.Content is DocumentViewerImageDialog);

            // Every row shows the same test file; only the marked zone differs per row.
            string viewerImg = (this.DataContext as TableLocatorViewModel).TestFileName;

            if (viewerWindow == null)
            {
                // A null return means the dialog could not be built and the error popup was
                // already shown.
                viewerImg = this.ShowViewer(current, viewerImg);

                if (viewerImg == null)
                {
                    return;
                }

                // Look the window up again so the steps below work on the dialog just shown.
                viewerWindow = System.Windows.Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.Content is DocumentViewerImageDialog);
            }

            //Update the window
            if (!((viewerWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel).ImgSrcPath.Equals( viewerImg))
            {
                // A reload happens only when the viewer holds a different file, so switching rows
                // on the same file keeps the loaded image.
                DocumentViewerImageDialogViewModel viewerVM = (viewerWindow.Content as DocumentViewerImageDialog).DataContext as DocumentViewerImageDialogViewModel;
                viewerVM.ImgSrcPath = viewerImg;
                viewerVM.Header = System.IO.Path.GetFileName(viewerImg);
                // Only text results from the first media entry are passed on; a null Document sets
                // the results to null.
                viewerVM.OcrResults = current.Document?.Media.First().OcrResults.Where(p => p.ResultType == Brateria.Enterprise.Common.Structures.RecogResultTypes.Ocr).ToList();
                viewerVM.ShowImageCommand.Execute(null);
            }

            viewerWindow.Activate();

            // One zone marks the selected alternative; the view is fitted to width before the
            // zones are drawn.
            List<SelectionZone> zones = new List<SelectionZone>
            {
                new SelectionZone(0, 0, current)
            };

            (viewerWindow.Content as DocumentViewerImageDialog).FitToWidthButton_Click(null, null);
            (viewerWindow.Content as DocumentViewerImageDialog).ViewerControl.ShowZones(zones);
        }

        /// <summary>
        /// Opens the document viewer dialog
        /// </summary>
        /// <param name="result"> The current test result</param>
        /// <param name="viewerImg">The path to the image which will showen in the document viewer</param>
        /// <returns>The path to the document</returns>
        private string ShowViewer(IAlternative result, string viewerImg)
        {
            try
            {
                string fileName = viewerImg;
                // The dialog header is the bare file name, so "scans/invoice.tif" gives
                // "invoice.tif".
                DocumentViewerImageDialogViewModel viewerViewModel = new DocumentViewerImageDialogViewModel(result, viewerImg, result.Document, System.IO.Path.GetFileName(fileName));
                DocumentViewerImageDialog documentViewerImageDialog = new DocumentViewerImageDialog
                {
                    DataContext = viewerViewModel,
                    Owner = System.Windows.Application.Current.Windows[0]
                };
                // Show is non-modal, so the grid stays usable and later double-clicks find and
                // reuse this window.
                documentViewerImageDialog.Show();
            }
            catch (Exception)
            {
                // Any failure while building the dialog is reported as an unsupported document,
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
