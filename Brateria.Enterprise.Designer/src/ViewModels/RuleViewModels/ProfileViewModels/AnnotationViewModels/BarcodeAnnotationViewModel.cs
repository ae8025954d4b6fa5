/*
 * Shows barcode annotation settings for editing and renders a test barcode file from them. Each
 * bound property reads from and writes to the settings object of the selected profile, then raises
 * a change notification. The three list properties supply enum choices to pickers. ProcessTestFile
 * runs the barcode printer on a worker thread, writes into TestFileName, and then opens the result
 * through the shell. Cancellation and errors come back to the UI as messages through
 * MessageHandler.
 */
using Aspose.BarCode.Generation;
using Brateria.Enterprise.Activities.Annotations;
using Brateria.Enterprise.Activities.Annotations.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AnnotationViewModels
{
    public class BarcodeAnnotationViewModel : BaseAnnotationViewModel
    {
        #region Construction

        public BarcodeAnnotationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        { }

        #endregion Construction

        #region Properties

        /// <summary>
        /// Hides the base Settings and casts BaseSettings with a direct cast, so it throws
        /// InvalidCastException if the profile holds settings of another type.
        /// </summary>
        public new BarcodeAnnotationSettings Settings => (BarcodeAnnotationSettings)this.BaseSettings;

        /// <summary>
        /// The setters have no equality check, so assigning the current value still raises
        /// PropertyChanged. Edits land directly in the shared settings object.
        /// </summary>
        public AnnotationBarcodeTypes BarcodeType
        {
            get { return Settings.BarcodeType; }
            set
            {
                Settings.BarcodeType = value;
                OnPropertyChanged(nameof(BarcodeType));
            }
        }

        public CodeLocation CodeLocation
        {
            get { return Settings.CodeLocation; }
            set
            {
                Settings.CodeLocation = value;
                OnPropertyChanged(nameof(CodeLocation));
            }
        }
        public TextAlignment CodeTextAlignment
        {
            get { return Settings.CodeTextAlignment; }
            set
            {
                Settings.CodeTextAlignment = value;
                OnPropertyChanged(nameof(CodeTextAlignment));
            }
        }
        public int Resolution
        {
            get { return Settings.Resolution; }
            set
            {
                Settings.Resolution = value;
                OnPropertyChanged(nameof(Resolution));
            }
        }

        /// <summary>
        /// Rebuilt on every read from the enum through EnumHelper, as string key/value pairs for
        /// binding.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> BarcodeTypesList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<AnnotationBarcodeTypes>(); }
        }

        public IEnumerable<KeyValuePair<string, string>> CodeLocationsList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<CodeLocation>();
            }
        }

        public IEnumerable<KeyValuePair<string, string>> CodeTextAlignmentList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<TextAlignment>();
            }
        }

        #endregion Properties

        #region Private Methods

        /// <summary>
        /// Because this is async void, no caller can observe its exceptions, so every failure is
        /// caught here. A new cancellation source is created for each run and disposed in finally.
        /// </summary>
        protected async override void ProcessTestFile()
        {
            try
            {
                cts = new System.Threading.CancellationTokenSource();
                // Progress<T> captures the synchronization context at construction, so creating it
                // here lets SendMessage run back on the UI thread while the work runs elsewhere.
                var progress = new Progress<ProgressMessage>(data =>
                {
                    this.SendMessage(data);
                });

                IsBusy = true;
                // The token passed to Task.Run only stops the work from starting if cancellation
                // has already been requested. The printer receives the same token for cancellation
                // during the run.
                await Task.Run(() =>
                {
                    AnnotationBarcodePrinter annotationBarcodePrinter = new AnnotationBarcodePrinter(progress, 0, cts.Token);
                    Medium output = new
                    Medium(TestFileName);

                    // The document and output-data arguments are newly built objects. Only the
                    // barcode settings, the annotation text and the counter file name are taken
                    // from the profile.
                    annotationBarcodePrinter.PrintBarcode(new WorkflowDocument(null, ""),
                        output,
                        BaseSettings as BarcodeAnnotationSettings,
                        this.BaseSettings.AnnotationText,
                        this.BaseSettings.CounterFileName,
                        new AnnotationOutputData());

                    IsBusy = false;
                    // UseShellExecute = true makes the operating system open the output file with
                    // its associated application instead of treating it as an executable.
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = output.FileName,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(startInfo);
                }, cts.Token);
            }
            catch (OperationCanceledException)
            { MessageHandler.SendMessage("Task cancelled"); }
            catch (AggregateException ex)
            {
                // A cancellation wrapped inside an AggregateException is reported the same way as
                // a direct cancellation, not as an error popup.
                if (ex.InnerException is OperationCanceledException)
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
                return;
            }
            finally
            {
                // Runs on every path, including the early return in the general catch, so the busy
                // flag always clears and the token source is released.
                cts.Dispose();
                IsBusy = false;
            }
        }
        #endregion Private Methods
    }
}
