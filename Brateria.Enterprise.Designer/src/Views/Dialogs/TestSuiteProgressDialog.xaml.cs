/*
 * Progress window that logs timestamped messages and switches between a cancellable state and a
 * finished state. The constructor defers InitializeComponent to a background-priority dispatcher
 * call. UpdateProgress, BringToFrontInt and the Close button also queue their work through the
 * dispatcher. A non-null cancel action shows the Cancel button, and setting it to null shows Close
 * and Copy Text instead. Clicking Cancel or closing the window logs "Cancelling..." and invokes
 * the cancel action if one is set.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// TestSuiteProgressDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class TestSuiteProgressDialog : RadWindow
    {
        private System.Action _actionCancel;

        public TestSuiteProgressDialog(System.Action actionCancel)
        {

            // Because this work is queued, the named controls do not exist and ActionCancel is
            // still null right after the constructor returns. They are set up only once the
            // dispatcher runs this action.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.InitializeComponent();
                this.ActionCancel = actionCancel;
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }), System.Windows.Threading.DispatcherPriority.Background);

        }

        public System.Action ActionCancel
        {
            get { return _actionCancel; }
            set
            {
                _actionCancel = value;
                // A non-null action leaves Cancel as the only visible button.
                if (_actionCancel != null)
                {
                    btnCancel.Visibility = Visibility.Visible;
                    btnClose.Visibility = Visibility.Collapsed;
                    btnCopyText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Clearing the action queues the switch to Close and Copy Text at background
                    // priority, so the switch runs after work already waiting on the dispatcher.
                    this.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        btnCancel.Visibility = Visibility.Collapsed;
                        btnClose.Visibility = Visibility.Visible;
                        btnCopyText.Visibility = Visibility.Visible;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }

            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.UpdateProgress("Cancelling...");
            this.ActionCancel?.Invoke();
        }

        public void UpdateProgress(string message)
        {
            // The timestamp is taken when the queued action runs, not when UpdateProgress is
            // called. Each new line is selected and scrolled into view, so the newest entry stays
            // visible.
            this.Dispatcher.BeginInvoke(new System.Action<string>((string a) =>
            {
                lstLogging.Items.Add(System.DateTime.Now.ToString("HH:mm:ss") + " : " + message);
                lstLogging.SelectedIndex = lstLogging.Items.Count - 1;
                lstLogging.ScrollIntoView(lstLogging.SelectedItem);
            }), System.Windows.Threading.DispatcherPriority.Background, message);
        }


        internal void BringToFrontInt()
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.BringToFront();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.Close();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void btnCopyText_Click(object sender, RoutedEventArgs e)
        {
            // Copies every log line to the clipboard, one line per entry, in display order.
            var numOfItems = lstLogging.Items.Count;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < numOfItems; i++)
            {
                sb.AppendLine($"{lstLogging.Items[i].ToString()}");
            }
            System.Windows.Clipboard.SetText(sb.ToString());
        }

        private void RadWindow_Closed(object sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
        {
            // Closing the window by any route also logs the message and runs the cancel action if
            // one is still set, just as the Cancel button does.
            this.UpdateProgress("Cancelling...");
            this.ActionCancel?.Invoke();
        }
    }
}
