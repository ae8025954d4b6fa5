/*
 * Keeps a log list scrolled to its newest line while the view is shown. Loading subscribes to the
 * LoggingServerViewModel's TextLinesFilled event and turns EnableLogList on. Unloading
 * unsubscribes, turns the flag off and drops the reference, so each load/unload pair leaves
 * exactly one subscription at most.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class LoggingServerView : UserControl
    {
        #region fields
        private ViewModels.MainViewModels.LoggingServerViewModel _vm;
        /// <summary>
        /// This holds the last index that was auto-selected. A real last index is never below 0, so
        /// the starting value -2 makes the first fill always select.
        /// </summary>
        private int _previousSelectedIndex = -2;
        #endregion

        #region constructors
        public LoggingServerView()
        {
            InitializeComponent();
        }
        #endregion

        #region event handlers
        /// <summary>
        /// This selects the last item and scrolls it into view; for example, with 5 items the count
        /// variable is 4. It returns early for an empty list or when the last index has not changed
        /// since the previous call.
        /// </summary>
        private void LoggingServerView_TextLinesFilled(string serverName, object b)
        {
            int count = lstLogging.Items.Count - 1;
            if (count < 0)
                return;

            if(count == _previousSelectedIndex)
                return;

            lstLogging.SelectedItem = lstLogging.Items.GetItemAt(count);

            // Layout is updated first so the selected item's container exists before
            // ScrollIntoView runs.
            lstLogging.UpdateLayout();
            lstLogging.ScrollIntoView(lstLogging.SelectedItem);
            _previousSelectedIndex = count;
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.UnsubscribeEvents();
                _vm.EnableLogList = false;
                _vm = null;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
            {
                _vm = this.DataContext as ViewModels.MainViewModels.LoggingServerViewModel;
                _vm.TextLinesFilled += LoggingServerView_TextLinesFilled;
                _vm.EnableLogList = true;
            }
        }
        #endregion

        /// <summary>
        /// Double-clicking a text box moves its caret to the end of its text.
        /// </summary>
        private void TextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
        }
    }
}
