/*
 * Exposes the fields of a MipSettings profile to the view and runs that profile against a single
 * test file. ProcessTestFile builds a document from TestFileName and has MipHandler process it
 * with a progress callback and a cancellation token. It then reports the elapsed time and opens
 * the resulting file with the shell. Cancellation and errors are reported through MessageHandler,
 * and the token source and busy flag are reset however the run ends.
 */
using Brateria.Enterprise.Activities.Mip;
using Brateria.Enterprise.Activities.Mip.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;

using System;
using System.Threading;
using System.Diagnostics;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.MipViewModels
{
    public class MipViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel? parent)
        : SettingsProfileViewModel(selectedProfile, parent)
    {
        #region Public properties

        /// <summary>
        /// Hides the base Settings with a typed view of the same SelectedProfile; the cast throws
        /// InvalidCastException if the profile is not a MipSettings.
        /// </summary>
        public new MipSettings Settings
        {
            get { return (MipSettings)SelectedProfile; }
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }

        public string ClientId
        {
            get { return Settings.ClientId; }
            set
            {
                Settings.ClientId = value;
                OnPropertyChanged("ClientId");
            }
        }
        
        public string TenantId
        {
            get { return Settings.TenantId; }
            set
            {
                Settings.TenantId = value;
                OnPropertyChanged("TenantId");
            }
        }

        public string RedirectUri
        {
            get { return Settings.RedirectUri; }
            set
            {
                Settings.RedirectUri = value;
                OnPropertyChanged("RedirectUri");
            }
        }

        public string CertThumbprint
        {
            get { return Settings.CertThumbprint; }
            set
            {
                Settings.CertThumbprint = value;
                OnPropertyChanged("CertThumbprint");
            }
        }

        /// <summary>
        /// Write-only and without a change notification, so the view can set the secret but never
        /// read it back through this property.
        /// </summary>
        public string ClientSecret
        {
            set { Settings.ClientSecret = value; }
        }

        public string IdentityUser
        {
            get { return Settings.IdentityUser; }
            set
            {
                Settings.IdentityUser = value;
                OnPropertyChanged("IdentityUser");
            }
        }

        #endregion

        #region Process test file

        protected override void ProcessTestFile()
        {
            try
            {
                // A new token source is stored in the inherited cts field for this run and
                // disposed in finally.
                cts = new CancellationTokenSource();
                // Progress<T> posts each report to the synchronization context captured here, and
                // each report is forwarded to SendMessage.
                var progress = new Progress<ProgressMessage>(data =>
                {
                    SendMessage(data);
                });
                var start = DateTime.Now;
                
                var document = new WorkflowDocument(TestFileName, new Medium(TestFileName));

                var assessorRule = new MipHandler(progress, cts.Token);

               IsBusy = true;
                assessorRule.ProcessProtectedDocuments([document], Settings, new FieldPopulator());
                var end = DateTime.Now;
                // The elapsed time is truncated to whole seconds, so 2.9 s is shown as 2.
                MessageHandler.SendMessage("Processing file completed. Process time: " + (int)(end - start).TotalSeconds + " seconds");
                IsBusy = false;
                // The first medium's file is opened through the shell, so its associated
                // application shows the result. A failure here is reported like a processing
                // error.
                var start_info = new ProcessStartInfo() { FileName = document.Media[0].FileName, UseShellExecute = true };
                System.Diagnostics.Process.Start(start_info);
                
            }
            catch (OperationCanceledException)
            {
                // The progress window is closed through its own dispatcher; the null-conditional
                // skips this when no window exists.
                progWindow?.Dispatcher.Invoke(progWindow!.Close);
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (AggregateException ex)
            {
                progWindow?.Dispatcher.Invoke(progWindow!.Close);
                // A cancellation wrapped in an AggregateException is reported the same way as a
                // direct one.
                if (ex.InnerException is OperationCanceledException)
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Closing the window has its own try, so a failure there cannot stop the original
                // error from being shown.
                try
                {
                    progWindow?.Dispatcher.Invoke(progWindow!.Close);
                }
                catch (Exception)
                {
                    
                }
                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            finally
            {
                // Runs on every path, so IsBusy is cleared even when processing throws before the
                // success branch resets it.
                cts.Dispose();
                IsBusy = false;
            }
        }

        #endregion
    }
}
