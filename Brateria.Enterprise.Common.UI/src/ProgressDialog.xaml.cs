/*
 * Hosts a progress window whose public members can be called from any thread. Each member queues
 * its UI change on the window's dispatcher at background priority instead of touching controls
 * directly. The cancel button is shown only while a cancel action is set; clicking it shows
 * "Cancelling..." and then invokes that action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Common.UI.Gui
{
    public partial class ProgressDialog : RadWindow
    {
        Action actionCancel;
        public Action ActionCancel
        {
            get { return actionCancel; }
            set
            {
                // The field is assigned inside the queued callback, so the getter keeps returning
                // the previous action until the dispatcher runs it.
                this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    actionCancel = value;
                    if (actionCancel != null)
                        btnCancel.Visibility = Visibility.Visible;
                    else
                        btnCancel.Visibility = Visibility.Collapsed;

                }), DispatcherPriority.Background);
            }
        }

        public ProgressDialog(Action actionCancel)
        {
            InitializeComponent();

            this.ActionCancel = actionCancel;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            UpdateProgress("Cancelling...", 0, 0);
            if (ActionCancel != null)
                ActionCancel();
        }

        public void SetProgressBarType(bool indeterminate)
        {
            this.Dispatcher.BeginInvoke(new Action<bool>(
                (e) =>
                {
                    radProgressBar.IsIndeterminate = indeterminate;
                }), DispatcherPriority.Background, indeterminate);
        }

        public void UpdateProgress(string message, int current, int total)
        {
            // The values are passed as BeginInvoke arguments and reach the callback as m, v and t,
            // not as captured variables.
            this.Dispatcher.BeginInvoke(new Action<string, int, int>((m, v, t) =>
            {
                radProgressBar.Maximum = Convert.ToDouble(t);
                radProgressBar.Value = Convert.ToDouble(v);
                lblMessage.Text = m;
            }), DispatcherPriority.Background, message, current, total);
        }
    }
}
