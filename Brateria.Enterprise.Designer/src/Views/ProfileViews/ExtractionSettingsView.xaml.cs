using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;
 
namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ExtractionSettingsView.xaml
    /// </summary>
    public partial class ExtractionSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        public ExtractionSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Methode um an einem Scroll-Event die entsprechende Methode aus dem <c>CommonEventHandler</c> aufzurufen.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">Event-ARgs.</param>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The event args are passed on unchanged; what the wheel does is decided in
            // CommonEventHandler.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        #region RadGridView

        #region ui events and dependency properties
        /// <summary>
        /// Methode um am <c>RowLoaded</c>-Event des <c>RadGridView</c>s die Zellen einer Zeile zu aktivieren bzw. zu deaktivieren.
        /// Bei Profilen ohne Elternprofil werden die Zellen geerbter Felder deaktiviert.
        /// </summary>
        private void RadGridView_RowLoaded(object sender, RowLoadedEventArgs e)
        {
            // Cells are only switched for profiles without a parent profile; for a profile that
            // has one, each row keeps whatever enabled state its cells already have. The
            // DataContext must be an ExtractionSettingsViewModel with Settings set.
            if ((this.DataContext as ExtractionSettingsViewModel).Settings.ParentProfileId != Guid.Empty)
                return;
            ExtractionFieldViewModel field = e.Row.DataContext as ExtractionFieldViewModel;
            // A row whose item is not an ExtractionFieldViewModel falls into the enabling branch.
            if (field != null && field.IsInherited)
            {
                foreach (GridViewCellBase cell in e.Row.Cells)
                {
                    cell.IsEnabled = false;
                }
            }
            else
            {
                // Both branches set every cell, so a row container reused for another item does
                // not keep the state left by its previous item.
                foreach (GridViewCellBase cell in e.Row.Cells)
                {
                    cell.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Methode für das Unloaded-Event des UserControls.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Methode für das DataContextChanged-Event des UserControls.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region eventhandler

        /// <summary>
        /// Methode für das <c>ExtractionFieldsChanged</c>-Event des <c>ExtractionSettingsViewModel</c>.
        /// </summary>
        private void ExtractionSettingsView_ExtractionFieldsChanged()
        {
        }
        #endregion

        #endregion
            #region TextBoxEvents right click
            /// <summary>
            /// Methode um am <c>PreviewMouseRightButtonDown</c>-Event einer <c>TextBox</c> die entsprechende Methode im Code zu implementieren.
            /// Hier wird an die Textbox die Kontextmenü für Felder gebunden.
            /// </summary>
            /// <param name="sender">Sender des Events.</param>
            /// <param name="e">DependencyProperty-EventArgs des Events.</param>
            private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Only the sender and the current DataContext are passed; the mouse event args are
                // not used.
                CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, this.DataContext);
            }
            #endregion
            #region RadContextMenu
        /// <summary>
        /// Methode um am <c>Opening</c>-Event des <c>RadContextMenu</c>s die entsprechende Methode im Code zu implementieren.
        /// Um die Daten korrekt auf das Kontextmenü zu binden, musss die entsprechende Methode im entsprechenden Viewmodel, welches ein Ableitung von <c>ObserableObjectWithContext</c> ist,
        /// aufgerufen werden.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">RoutedEventArgs des Events.</param>
        private void GridContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            #region define settings
            ExtractionSettingsViewModel viewModel = this.DataContext as ExtractionSettingsViewModel;
            var contextMenu = sender as Telerik.Windows.Controls.RadContextMenu;
            // Either of these is null when the click did not land on an element of that type.
            var clickedRow = contextMenu.GetClickedElement<GridViewRow>();
            var clickedCell = contextMenu.GetClickedElement<GridViewCell>();
            #endregion

            #region define menu
            if (clickedRow != null && clickedCell != null)
            {
                // Grid selection and SelectedField are set to the clicked row before any menu is
                // composed.
                this.radGridView.SelectedItem = (clickedRow as GridViewRow).DataContext;
                viewModel.SelectedField = (clickedRow as GridViewRow).DataContext as ExtractionFieldViewModel;

                // A cell is being edited, and either the field's search type has a negative
                // underlying value or the clicked column is DefaultValue: the reduced field menu
                // is built with all four flags false. Every other clicked cell gets the full menu.
                if (clickedCell.IsInEditMode && ((int)viewModel.SelectedField.SearchType <= -1 || ((clickedCell as GridViewCell).DataColumn as Telerik.Windows.Controls.GridViewColumn).UniqueName.Equals("DefaultValue")))
                {
                    viewModel.ComposeContextMenuFields(false, false, false, false);
                }
                else
                {
                    viewModel.ComposeContextMenu();
                }
            }
            else
            {
                // The click was not on a data cell, for example on a header or empty space. The
                // selection is cleared and the full menu is composed with no field selected.
                this.radGridView.SelectedItem = null;
                viewModel.SelectedField = null;
                viewModel.ComposeContextMenu();
            }
            #endregion
            // The items are reassigned on every opening, so the menu always shows what was
            // composed just above.
            contextMenu.ItemsSource = viewModel.ContextMenuItems;
        }
        #endregion

        #region TextBoxEvents

        /// <summary>
        /// Methode um an einem Laden-Event (von einer <c>TextBox</c>n, im <c>Style</c> des <c>RadGridViews</c>) die entsprechende Methode aus dem <c>CommonEventHandler</c> aufzurufen.
        /// Hier wird an der TextBox die Kontextmenü für Felder gebunden.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">RoutedEvents-EventArgs des Events.</param>
        private void TextEditorStyleFieldFixedValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, this.DataContext, "SelectedFieldFixedValue");
        }

        /// <summary>
        /// Methode um an einem Laden-Event (von einer <c>TextBox</c>n, im <c>Style</c> des <c>RadGridViews</c>) die entsprechende Methode aus dem <c>CommonEventHandler</c> aufzurufen.
        /// Hier wird an der TextBox die Kontextmenü für Felder gebunden.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">RoutedEvents-EventArgs des Events.</param>
        private void TextEditorStyleFieldDefaultValue_Loaded(object sender, RoutedEventArgs e)
        {
            // Same handler as for the fixed value; only the property name passed differs.
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, this.DataContext, "SelectedFieldDefaultValue");
        }
        #endregion
        /// <summary>
        /// Methode um am <c>Loaded</c>-Event des <c>RadGridView</c>s die entsprechende Methode im Code zu implementieren.
        /// </summary>
        /// <param name="sender">Sender des Events.</param>
        /// <param name="e">RoutedEventArgs des Events.</param>
        private void RadGridView_Loaded(object sender, RoutedEventArgs e)
        {
            // Ascending order on a bool puts false first, so the profile's own fields are listed
            // above the inherited ones.
            var sorting = new Telerik.Windows.Controls.GridView.ColumnSortDescriptor() { Column = this.radGridView.Columns["IsInherited"] };
            sorting.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
            this.radGridView.SortDescriptors.Add(sorting);
        }
    }
}
