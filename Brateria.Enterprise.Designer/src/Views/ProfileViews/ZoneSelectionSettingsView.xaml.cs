/*
 * Code-behind for a WPF settings view built around a Telerik RadGridView. It sends mouse-wheel and
 * plain right-click events to shared CommonEventHandler helpers. As each grid row loads, it
 * enables or disables that row's cells. On a right-click in a tag text box, it writes the box's
 * text back through its binding. It then records on the ZoneSelectionSettingsViewModel which
 * property and caret position were hit, and asks the view model to compose its context-menu tags.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ZoneSelectionSettingsView.xaml
    /// </summary>
    public partial class ZoneSelectionSettingsView : UserControl
    {
        public ZoneSelectionSettingsView()
        {
            InitializeComponent();
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        private void RadGridView_RowLoaded(object sender, RowLoadedEventArgs e)
        {
            var tmpFieldViewModel = e.Row.DataContext as ZoneSelectionFieldViewModel;

            // Only a ZoneSelectionFieldViewModel whose IsApplicable is false disables its cells;
            // any other row data, including null, leaves the cells enabled. Both branches set
            // IsEnabled explicitly, so a row that loads again never keeps an earlier disabled
            // state.
            if (tmpFieldViewModel != null && tmpFieldViewModel.IsApplicable == false)
            {
                foreach (var cell in e.Row.Cells)
                {
                    cell.IsEnabled = false;
                }
            }
            else
            {
                foreach (var cell in e.Row.Cells)
                {
                    cell.IsEnabled = true;
                }
            }
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }

        private void TextBoxTags_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            //Themes/TextBoxTagsStyle.xaml --> .EvviviaTextBox --> handle PreviewMouseRightButtonDown to remember cursor position and reference to textbox! (setting Text again for clearing cursor position)-->{
            var tmpBinding = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
            // The binding path is looked up by name as a property on the DataContext's type, so it
            // must be a single property name directly on that type. The box's current text is then
            // written into that property.
            var tmpType = DataContext.GetType();
            var tmpProperty = tmpType.GetProperty(tmpBinding.ParentBinding.Path.Path);
            tmpProperty.SetValue(DataContext, (sender as TextBox).Text);
            (DataContext as ZoneSelectionSettingsViewModel).LastPropertyInfo = tmpProperty;
            (DataContext as ZoneSelectionSettingsViewModel).LastCaretIndex = (sender as TextBox).CaretIndex;
            (DataContext as ZoneSelectionSettingsViewModel).ComposeContextMenuTags();
            //}<--
        }
    }
}
