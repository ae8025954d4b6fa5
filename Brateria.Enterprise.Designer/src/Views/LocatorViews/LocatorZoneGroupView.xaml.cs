using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorZoneGroupView.xaml
    /// </summary>
    public partial class LocatorZoneGroupView
    {
        /// <summary>
        /// Constructor that initializes the component.
        /// </summary>
        public LocatorZoneGroupView()
        {
            // The base type is declared in the XAML part of this partial class, which also
            // supplies InitializeComponent.
            InitializeComponent();
        }

        /// <summary>
        /// Triggers when the user scrolls with the mouse wheel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel handling is shared with the other locator views.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// If the user right clicks on a text editor style an empty textbox will set into the data context
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The data context is passed so the shared handler can write the empty value into it.
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, this.DataContext);
        }

        /// <summary>
        /// Add a new field to the available fields list, after double clicked on an item in the assigned document type list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AvailableDocumentTypes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as LocatorZoneGroupViewModel).AddAssignedField();
        }

        /// <summary>
        /// Remove a field from the assigned field list, after double clicked on an item in the assigned document type list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AssignedDocumentTypes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as LocatorZoneGroupViewModel).SelectedAssignedIndex = (sender as RadListBox).SelectedIndex;
            (DataContext as LocatorZoneGroupViewModel).RemoveAssignedDocumentType();
        }
    }
}
