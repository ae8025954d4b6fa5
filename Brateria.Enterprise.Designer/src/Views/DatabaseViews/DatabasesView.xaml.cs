using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Windows;

namespace Brateria.Enterprise.Designer.Views.DatabaseViews
{
    /// <summary>
    /// The code behind for the <see cref="DatabasesView"/> XAML.
    /// </summary>
    public partial class DatabasesView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DatabasesView"/> class.
        /// </summary>
        public DatabasesView()
        {
            InitializeComponent();
        }

        private void GridContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            try
            {
                var contextMenu = (Telerik.Windows.Controls.RadContextMenu)sender;

                // The clicked cell is made selected and current before the shared handler runs, so
                // the handler works on the row that was right-clicked.
                var cell = contextMenu.GetClickedElement<Telerik.Windows.Controls.GridView.GridViewCell>();
                if (cell != null)
                {
                    cell.IsSelected = true;
                    cell.IsCurrent = true;
                }

            }
            catch (Exception)
            {
                //No actions needs to be taken as the ClickedElement might of caused the failure.
            }

            // Runs even when locating the clicked cell failed, because that exception is swallowed
            // above.
            CommonEventHandler.GridContextMenu_Opening(this.DataContext, this.radGridView, this.GridContextMenu, e);
        }

        // Prevents the default deletion process that tries to delete a base column
        private void radGridView_Deleting(object sender, Telerik.Windows.Controls.GridViewDeletingEventArgs e)
        {
            e.Cancel = true;
        }

        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            // The property name is passed as a string and must match the view model's property.
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, this.DataContext, "SelectedItemValue");
        }
    }
}
