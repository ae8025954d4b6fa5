/*
 * Code-behind for a regex rule editor: text typed in a box goes to the BaseFormatLocatorViewModel
 * set as DataContext to show matching patterns, the patterns grid's context menu is set up by a
 * shared handler, and mouse-wheel previews go to the same shared helper.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleRegexView.xaml
    /// </summary>
    public partial class ValidationRuleRegexView : UserControl
    {
        public ValidationRuleRegexView()
        {
            InitializeComponent();
        }

        #region EventHandlers

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// Runs on every text change, so each keystroke sends the box's full current text to
        /// ShowMatchingPatterns.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as BaseFormatLocatorViewModel).ShowMatchingPatterns((sender as TextBox).Text);
        }

        private void GridContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Passes the DataContext, the patterns grid named in the markup and the opened menu to
            // the shared handler.
            CommonEventHandler.GridContextMenu_Opened(DataContext, radGridViewPatterns, sender as RadContextMenu);
        }
        #endregion
    }
}
