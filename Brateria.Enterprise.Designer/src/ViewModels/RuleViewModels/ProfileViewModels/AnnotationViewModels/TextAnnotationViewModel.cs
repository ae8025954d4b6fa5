/*
 * Runs a one-off test of a text annotation profile. On a background task it builds an
 * AnnotationTextPrinter that reports progress through SendMessage. The printer writes the
 * profile's annotation text and counter file into a Medium made from the chosen test file, using
 * an empty WorkflowDocument. The resulting medium file is then opened with the shell. Errors are
 * reported as messages or popups, and IsBusy is cleared on every exit.
 */
using Brateria.Enterprise.Activities.Annotations;
using Brateria.Enterprise.Activities.Annotations.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AnnotationViewModels
{
    public class TextAnnotationViewModel : BaseAnnotationViewModel
    {
        public TextAnnotationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        { }

        protected override async void ProcessTestFile()
        {
            try
            {
                // A new token source is created for each run, and the finally block disposes it
                // once the task ends or fails.
                cts = new CancellationTokenSource();
                // Progress created here captures the calling thread's synchronization context, so
                // SendMessage runs on that thread rather than on the worker.
                var progress = new Progress<ProgressMessage>(data =>
                {
                    SendMessage(data);
                });
                IsBusy = true;
                await Task.Run(() =>
                {
                    AnnotationTextPrinter reader = new AnnotationTextPrinter(progress, 0, cts.Token);
                    Medium medium = new Medium(TestFileName);
                    // BaseSettings as TextAnnotationSettings yields null when the profile is a
                    // different annotation type.
                    reader.PrintText(new WorkflowDocument(null, ""), medium, BaseSettings as TextAnnotationSettings, BaseSettings.AnnotationText, BaseSettings.CounterFileName, new AnnotationOutputData());
                    IsBusy = false;
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = medium.FileName;
                    // UseShellExecute lets the system open the output with whatever program
                    // handles its file type.
                    startInfo.UseShellExecute = true;
                    System.Diagnostics.Process.Start(startInfo);
                }, cts.Token);
            }
            catch (OperationCanceledException)
            {
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (AggregateException e)
            {
                // await rethrows the task's own exception rather than wrapping it, so this branch
                // only sees an AggregateException that the work itself raised.
                if (e.InnerException is OperationCanceledException)
                    MessageHandler.SendMessage("Task cancelled");
                else
                    MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, e.Message);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            finally
            {
                cts.Dispose();
                IsBusy = false;
            }
        }
    }
}
