/*
 * Lets the user pick which source file formats a convert profile handles and edit per-format or
 * general conversion options, then run a test conversion. The list of added formats and the list
 * of still-available formats are both rebuilt from Settings.SelectedFileFormats on every read, so
 * each change to that collection is followed by change notifications that make bound views fetch
 * fresh lists. Choosing an added format, or changing its target format, goes through
 * RefreshSettings, which swaps the editing panel for the chosen target. ProcessTestFile converts
 * TestFileName with the current settings and opens the first result.
 */
using Brateria.Enterprise.Activities.FileConverter.Settings;
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels
{
    /// <summary>
    /// View model for a convert settings profile; SelectedProfile from the base class is the
    /// ConvertSettings object that every property here reads and writes.
    /// </summary>
    public class ConvertSettingsViewModel : SettingsProfileViewModel
    {
        /// <summary>
        /// Created on first read of the matching property and reused afterwards.
        /// </summary>
        private DelegateCommand _addSupportedFileCommand;
        private DelegateCommand _removeSupportedFileCommand;

        /// <summary>
        /// Highlighted item in the list of formats already added to the profile; it drives the
        /// editing panel.
        /// </summary>
        private SupportedFileFormatsExtViewModel _selectedFileFormatAdded;
        /// <summary>
        /// Highlighted item in the list of formats not yet added; AddSupportedFileFormat uses it.
        /// </summary>
        private SupportedFileFormatsExtViewModel _selectedFileFormatNotAdded;

        /// <summary>
        /// Editing panel for the target format of the highlighted added format, or null when that
        /// target is None.
        /// </summary>
        private TypeSettingsViewModel _convertTypeSettingsVm;

        public ConvertSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
            // Preselects the first added format by name, which through the setter also builds the
            // first editing panel.
            if ((SelectedFileFormats != null) && (SelectedFileFormats.Count > 0))
            {
                SelectedFileFormatAdded = SelectedFileFormats[0];
            }
        }

        public ConvertSettings Settings
        {
            get => (ConvertSettings)SelectedProfile;
            set
            {
                SelectedProfile = value;
                // An empty property name tells WPF bindings that every property of this object
                // changed.
                OnPropertyChanged("");
            }
        }

        public List<SupportedFileFormatsExtViewModel> SelectedFileFormats
        {
            get
            {
                // A new list of new item objects is built on each read, so items from an earlier
                // read are never the same references as items from a later read.
                List<SupportedFileFormatsExtViewModel> tempList = new List<SupportedFileFormatsExtViewModel>();

                List<SupportedFileFormats> tempItem = new List<SupportedFileFormats>();
                tempItem.AddRange(Settings.SelectedFileFormats);

                // Sorted by enum name text, so XLS comes before XLSX.
                foreach (SupportedFileFormats format in tempItem.OrderBy(p => p.ToString()).ToList())
                {
                    tempList.Add(new SupportedFileFormatsExtViewModel { Format = format, HasSpecificSettings = Settings.IsSpecificSettings(format)});
                }

                return tempList;
            }
        }

        public SupportedFileFormatsExtViewModel SelectedFileFormatAdded
        {
            get => _selectedFileFormatAdded;
            set
            {
                // Compares references; because lists are rebuilt on each read, a fresh item for
                // the same format still passes and rebuilds the panel.
                if (_selectedFileFormatAdded == value) return;

                _selectedFileFormatAdded = value;

                // The panel is rebuilt before the notifications so views bound to it see the new
                // panel.
                RefreshSettings();

                OnPropertyChanged(nameof(SelectedFileFormatAdded));
                OnPropertyChanged(nameof(IsSpecificConversion));
                OnPropertyChanged(nameof(IsGeneralConversion));
                OnPropertyChanged(nameof(SelectedConversionFormat));
                // The remove command's can-execute state is asked to be checked again after the
                // selection changes.
                RemoveSupportedFileCommand.InvalidateCanExecute();
            }
        }

        public SupportedFileFormatsExtViewModel SelectedFileFormatNotAdded
        {
            get => _selectedFileFormatNotAdded;
            set
            {
                if (_selectedFileFormatNotAdded == value) return;

                _selectedFileFormatNotAdded = value;
                OnPropertyChanged(nameof(SelectedFileFormatNotAdded));
            }
        }

        public Activities.FileConverter.Settings.ConversionFormats SelectedConversionFormat
        {
            // With a format selected, reads the target from that format's convert type settings;
            // with none selected, from the general settings.
            get => SelectedFileFormatAdded != null ? Settings.GetConvertTypeSettings(SelectedFileFormatAdded.Format).ConversionFormat : Settings.GeneralSettings.ConversionFormat;
            set
            {
                // Writes the target for the selected format only; RefreshSettings then builds the
                // panel that matches the new target.
                Settings.GetConvertTypeSettings(SelectedFileFormatAdded.Format).ConversionFormat = value;
                RefreshSettings();
                OnPropertyChanged(nameof(SelectedConversionFormat));
            }
        }

        /// <summary>
        /// Maps the current target format to its panel view model, each built over the format's
        /// ActiveTypeSettings cast to the matching settings type.
        /// </summary>
        internal void RefreshSettings()
        {
            if (SelectedFileFormatAdded != null)
            {
                switch (SelectedConversionFormat)
                {
                    case Activities.FileConverter.Settings.ConversionFormats.Pdf:
                        ConvertTypeSettingsVm = new PdfSettingsViewModel(Settings.GetConvertTypeSettings(SelectedFileFormatAdded.Format).ActiveTypeSettings as PdfSettings, this);
                        break;
                    case Activities.FileConverter.Settings.ConversionFormats.Tif:
                        ConvertTypeSettingsVm = new TiffSettingsViewModel(Settings.GetConvertTypeSettings(SelectedFileFormatAdded.Format).ActiveTypeSettings as TifSettings, this);
                        break;
                    case Activities.FileConverter.Settings.ConversionFormats.Csv:
                        ConvertTypeSettingsVm = new CsvSettingsViewModel(Settings.GetConvertTypeSettings(SelectedFileFormatAdded.Format).ActiveTypeSettings as CsvSettings, this);
                        break;
                    // A None target leaves no panel to show.
                    case Activities.FileConverter.Settings.ConversionFormats.None:
                        ConvertTypeSettingsVm = null;
                        break;
                    case Activities.FileConverter.Settings.ConversionFormats.Jpeg:
                        ConvertTypeSettingsVm = new JpegSettingsViewModel(Settings.GetConvertTypeSettings(SelectedFileFormatAdded.Format).ActiveTypeSettings as JpegSettings, this);
                        break;
                    case Activities.FileConverter.Settings.ConversionFormats.Script:
                        ConvertTypeSettingsVm = new ConversionTypeScriptViewModel(Settings.GetConvertTypeSettings(SelectedFileFormatAdded.Format).ActiveTypeSettings as ScriptSettings, this);
                        break;
                    // Any other target keeps whatever panel was built before.
                    default:
                        break;
                }
            }

            // The visibility and both labels depend on the selection, so they are refreshed even
            // when no format is selected.
            OnPropertyChanged(nameof(FormatSelectedVisibility));
            OnPropertyChanged(nameof(LblSpecificConversionSettings));
            OnPropertyChanged(nameof(LblGeneralConversionSettings));
        }

        public TypeSettingsViewModel ConvertTypeSettingsVm
        {
            get => _convertTypeSettingsVm;
            set
            {
                // Notifies only when a different panel object is assigned.
                if (_convertTypeSettingsVm != value)
                {
                    _convertTypeSettingsVm = value;
                    OnPropertyChanged(nameof(ConvertTypeSettingsVm));
                }
            }
        }

        public bool IsSpecificConversion
        {
            // False when nothing is selected, so IsGeneralConversion is then true.
            get => SelectedFileFormatAdded != null && Settings.IsSpecificSettings(SelectedFileFormatAdded.Format);
            set
            {
                // True gives the selected format its own settings; false removes them so the
                // format falls back to the general settings.
                if (value)
                {
                    Settings.AddSpecificSettings(SelectedFileFormatAdded.Format);
                }
                else
                {
                    Settings.RemoveSpecificSettings(SelectedFileFormatAdded.Format);
                }

                // The format is kept before the lists are rebuilt, because the current item object
                // will not appear in the new list.
                SupportedFileFormats tempFormat = SelectedFileFormatAdded.Format;

                RefreshSettings();
                OnPropertyChanged(nameof(IsSpecificConversion));
                OnPropertyChanged(nameof(IsGeneralConversion));

                // Rebuilding the list refreshes each item's HasSpecificSettings and thus its star
                // mark.
                OnPropertyChanged(nameof(SelectedFileFormats));

                // Reselects the rebuilt item for the same format; the format is still added, since
                // only its specific settings changed, and the new reference rebuilds the panel.
                SelectedFileFormatAdded = SelectedFileFormats.First(p => p.Format == tempFormat);
            }
        }

        public bool IsGeneralConversion => !IsSpecificConversion;

        /// <summary>
        /// True when XLS or XLSX is among the added formats.
        /// </summary>
        public bool IsExcelConversionValid => SelectedFileFormats.Any(p => p.Format == SupportedFileFormats.XLS || p.Format == SupportedFileFormats.XLSX);

        /// <summary>
        /// Hides the format editing area while no added format is selected.
        /// </summary>
        public Visibility FormatSelectedVisibility => SelectedFileFormatAdded == null ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Title, then the selected format in parentheses, for example "… (XLS)" when XLS is
        /// selected; only the title when none is selected.
        /// </summary>
        public string LblGeneralConversionSettings =>
            $"{Resources.ConversionSettingsView_GeneralConversionSettings_Title}{(SelectedFileFormatAdded != null ? $" ({_selectedFileFormatAdded.Format.ToString()})" : "")}";

        public string LblSpecificConversionSettings =>
            $"{Resources.ConversionSettingsView_SpecificConversionSettings_Title}{(SelectedFileFormatAdded != null ? $" ({_selectedFileFormatAdded.Format.ToString()})" : "")}";

        public List<SupportedFileFormatsExtViewModel> SupportedFileFormatsList
        {
            get
            {
                // Every enum value minus those already added, sorted by name; this is the
                // available list.
                var tempItem = Enum.GetValues(typeof(SupportedFileFormats)).Cast<SupportedFileFormats>().Except(Settings.SelectedFileFormats).OrderBy(p => p.ToString()).ToList();

                List<SupportedFileFormatsExtViewModel> tempList = new List<SupportedFileFormatsExtViewModel>();

                foreach (SupportedFileFormats format in tempItem)
                {
                    tempList.Add(new SupportedFileFormatsExtViewModel { Format = format, HasSpecificSettings = Settings.IsSpecificSettings(format)});
                }

                return tempList;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> ConversionFormatsList =>
            EnumHelper.GetAllValuesAndDescriptions<Activities.FileConverter.Settings.ConversionFormats>();

        public IEnumerable<KeyValuePair<string, string>> UnsupportedContentLogicList =>
            EnumHelper.GetAllValuesAndDescriptions<Common.Interfaces.UnsupportedContentLogics>();

        public DelegateCommand AddSupportedFileCommand
        {
            get
            {
                if (_addSupportedFileCommand == null)
                {
                    // Adding is allowed while at least one format remains available.
                    _addSupportedFileCommand = new DelegateCommand(obj => { AddSupportedFileFormat(); }, param => SupportedFileFormatsList.Count > 0);
                }

                return _addSupportedFileCommand;
            }
        }

        public DelegateCommand RemoveSupportedFileCommand
        {
            get
            {
                if (_removeSupportedFileCommand == null)
                {
                    // Removing is allowed while the added list is not empty; the selection is not
                    // part of the check.
                    _removeSupportedFileCommand = new DelegateCommand(obj => { RemoveSupportedFileFormat(); }, param => SelectedFileFormats.Count > 0);
                }

                return _removeSupportedFileCommand;
            }
        }

        private void AddSupportedFileFormat()
        {
            // Adds the highlighted available format, or else the first available one by name.
            if (_selectedFileFormatNotAdded != null)
            {
                Settings.SelectedFileFormats.Add(_selectedFileFormatNotAdded.Format);
            }
            else if (SupportedFileFormatsList.Count > 0)
            {
                Settings.SelectedFileFormats.Add(SupportedFileFormatsList[0].Format);
            }

            // Both lists change when a format moves from one to the other, so both are announced.
            OnPropertyChanged(nameof(SupportedFileFormatsList));
            OnPropertyChanged(nameof(SelectedFileFormats));
        }

        private void RemoveSupportedFileFormat()
        {
            // Removes the highlighted added format from the profile.
            if (_selectedFileFormatAdded != null) Settings.SelectedFileFormats.Remove(SelectedFileFormatAdded.Format);

            OnPropertyChanged(nameof(SelectedFileFormats));
            OnPropertyChanged(nameof(SupportedFileFormatsList));

            // Selecting the first remaining format rebuilds the panel. If no formats remain, the
            // selection is cleared.
            SelectedFileFormatAdded = SelectedFileFormats.Count > 0 ? SelectedFileFormats[0] : null;
        }

        /// <summary>
        /// Converts TestFileName with the current settings and opens the first result file with its
        /// associated application.
        /// </summary>
        protected override void ProcessTestFile()
        {
            try
            {
                // A new cancellation source for each run; it is disposed in the finally block.
                cts = new CancellationTokenSource();
                // Progress raises its callback on the synchronization context current when it was
                // created, and SendMessage forwards each message.
                Progress<ProgressMessage> progress = new Progress<ProgressMessage>(data =>
                {
                    SendMessage(data);
                });

                DateTime startTime = DateTime.Now;

                WorkflowDocument workflowDocument = new WorkflowDocument(TestFileName, new Medium(TestFileName));

                var converter = new Activities.FileConverter.FileConverter(progress, 0, cts.Token);

                // When the IsAbbyyConversion check is true, progress is shown in a separate
                // window; otherwise only IsBusy is set.
                if (converter.IsAbbyyConversion(Settings, TestFileName))
                {
                    // The window is shown on its own thread, and WaitOne blocks until the
                    // AutoResetEvent is signalled before progWindow is used.
                    using (EventWaitHandle waitHandle = _progressWindowWaitHandle = new AutoResetEvent(false))
                    {
                        Thread progressWindowThread = new Thread(ShowProgWindow);
                        // WPF windows need an STA thread.
                        progressWindowThread.SetApartmentState(ApartmentState.STA);
                        // A background thread does not keep the process running.
                        progressWindowThread.IsBackground = true;
                        progressWindowThread.Start();
                        _progressWindowWaitHandle.WaitOne();
                    }

                    progWindow.UpdateProgress("Performing conversion ...", 0, 100);
                    var tempItem = converter.ConvertFile(TestFileName, Settings, workflowDocument, workflowDocument.Media[0], null);
                    List<string> newResultFiles = tempItem.Item1;
                    bool skipFile = tempItem.Item2;

                    // The window belongs to the other thread, so it is closed through its
                    // Dispatcher.
                    progWindow.Dispatcher.Invoke(progWindow.Close);

                    // With UseShellExecute the result file opens in the application associated
                    // with its type.
                    ProcessStartInfo info = new ProcessStartInfo { FileName = newResultFiles[0], UseShellExecute = true };
                    System.Diagnostics.Process.Start(info);
                }
                else
                {
                    IsBusy = true;

                    var tempItem = converter.ConvertFile(TestFileName, Settings, workflowDocument, workflowDocument.Media[0], null);
                    List<string> newResultFiles = tempItem.Item1;
                    bool skipFile = tempItem.Item2;

                    DateTime endTime = DateTime.Now;

                    // Seconds are truncated by the int cast, so 2.9 seconds shows as 2.
                    MessageHandler.SendMessage($"Processing file completed. Process time: {((int)(endTime - startTime).TotalSeconds).ToString()} seconds");

                    IsBusy = false;

                    ProcessStartInfo info = new ProcessStartInfo { FileName = newResultFiles[0], UseShellExecute = true };
                    System.Diagnostics.Process.Start(info);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation closes any open progress window and reports a message instead of an
                // error popup.
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (AggregateException ex)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                // Cancellation wrapped in an AggregateException is reported the same way as direct
                // cancellation.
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
                // A failure while closing the window is ignored so the error popup for the
                // original exception still appears.
                try
                {
                    progWindow?.Dispatcher.Invoke(progWindow.Close);
                }
                catch (Exception){}

                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            finally
            {
                cts.Dispose();
                // IsBusy is cleared on every path, including errors.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Rebuilds the editing panel when the base class updates sub-elements.
        /// </summary>
        protected override void UpdateSubElements()
        {
            RefreshSettings();
        }
    }

    /// <summary>
    /// Row item for both format lists; Mark shows "*" for formats with their own settings, and its
    /// setter ignores the assigned value.
    /// </summary>
    public class SupportedFileFormatsExtViewModel
    {
        public SupportedFileFormats Format { get; set; }
        public bool HasSpecificSettings { get; set; }
        public string Mark { get => HasSpecificSettings ? "*" : ""; set {} }
    }
}
