/*
 * View model for a redaction settings profile, exposing its options as properties that write
 * straight through to RedactionSettings, plus a picker for OCR settings profiles. It can also run
 * a trial redaction on a chosen PDF. That run builds a one-document process and seeds five fixed
 * zones on every page. It then runs Redactor on a background task with a clone of the settings,
 * and opens the resulting file. Progress is shown through the progress window, and the outcome is
 * reported through MessageHandler.
 */
using Aspose.Pdf;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Activities.Redaction;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Brateria.Enterprise.Processing.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RedactionViewModels
{
    public class RedactionViewModel : SettingsProfileViewModel
    {
        private const string DummyRefusalGround = "5.1.2.e";

        private const double DummyZoneWidth = 0.2;

        private const double DummyZoneHeight = 0.045;

        /// <summary>
        /// Five zones share X 0.12, and Y steps by 0.08 from 0.12 to 0.44.
        /// </summary>
        private static readonly (double X, double Y)[] _dummyZonePositions =
        {
            ( 0.12, 0.12 ),
            ( 0.12, 0.20 ),
            ( 0.12, 0.28 ),
            ( 0.12, 0.36 ),
            ( 0.12, 0.44 )
        };
        public RedactionViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
            // Built once, so the list offered is whatever ProfilesCollection held when this view
            // model was created; the profile's current OcrSettingsProfile is the initial
            // selection.
            OcrSettingsProfileVm = new ProfileStringSelectViewModel(
                "Ocr Settings",
                GetAbbyyOcrSettingsProfiles(),
                Settings.OcrSettingsProfile,
                typeof(OcrSettingsViewModel),
                Settings,
                this);
        }
        public RedactionSettings Settings
        {
            // Uses as, so this is null when the selected profile is not RedactionSettings; every
            // property below dereferences it.
            get { return SelectedProfile as RedactionSettings; }
        }

        public ProfileStringSelectViewModel OcrSettingsProfileVm { get; }

        /// <summary>
        /// This and the following option properties do no range checks: the value goes straight
        /// into Settings, then a change notification is raised.
        /// </summary>
        public int ThreadCount
        {
            get { return Settings.ThreadCount; }
            set
            {
                Settings.ThreadCount = value;
                OnPropertyChanged(nameof(ThreadCount));
            }
        }

        public int MaxCpuUsage
        {
            get { return Settings.MaxCpuUsage; }
            set
            {
                Settings.MaxCpuUsage = value;
                OnPropertyChanged(nameof(MaxCpuUsage));
            }
        }

        public int MaxMemUsage
        {
            get { return Settings.MaxMemUsage; }
            set
            {
                Settings.MaxMemUsage = value;
                OnPropertyChanged(nameof(MaxMemUsage));
            }
        }

        public int FallbackTriggerPageLimit
        {
            get { return Settings.FallbackTriggerPageLimit; }
            set
            {
                Settings.FallbackTriggerPageLimit = value;
                OnPropertyChanged(nameof(FallbackTriggerPageLimit));
            }
        }

        public int FallBackTriggerFileSize
        {
            get { return Settings.FallBackTriggerFileSize; }
            set
            {
                Settings.FallBackTriggerFileSize = value;
                OnPropertyChanged(nameof(FallBackTriggerFileSize));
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

        public int ResolutionLargeImage
        {
            get { return Settings.ResolutionLargeImage; }
            set
            {
                Settings.ResolutionLargeImage = value;
                OnPropertyChanged(nameof(ResolutionLargeImage));
            }
        }

        public int JpegQuality
        {
            get { return Settings.JpegQuality; }
            set
            {
                Settings.JpegQuality = value;
                OnPropertyChanged(nameof(JpegQuality));
            }
        }

        public int JpegQualityLargeImage
        {
            get { return Settings.JpegQualityLargeImage; }
            set
            {
                Settings.JpegQualityLargeImage = value;
                OnPropertyChanged(nameof(JpegQualityLargeImage));
            }
        }

        public IEnumerable<KeyValuePair<string, string>> RedactionColorsList
        {
            // Keys are enum names compared as strings, so only the None entry is dropped;
            // RedactionBorderColorsList keeps it.
            get { return EnumHelper.GetAllValuesAndDescriptions<RedactionZoneColor>().Where(p => !p.Key.Equals(nameof(RedactionZoneColor.None))); }
        }

        public IEnumerable<KeyValuePair<string, string>> RedactionBorderColorsList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<RedactionZoneColor>(); }
        }

        public RedactionZoneColor BorderColor
        {
            get { return Settings.BorderColor; }
            set
            {
                Settings.BorderColor = value;
                OnPropertyChanged(nameof(BorderColor));
            }
        }

        public RedactionZoneColor FillColor
        {
            get { return Settings.FillColor; }
            set
            {
                Settings.FillColor = value;
                OnPropertyChanged(nameof(FillColor));
            }
        }

        public RedactionZoneColor TextColor
        {
            get { return Settings.TextColor; }
            set
            {
                Settings.TextColor = value;
                OnPropertyChanged(nameof(TextColor));
            }
        }

        public string RefusalGroundPrefix
        {
            get { return Settings.RefusalGroundPrefix; }
            set
            {
                Settings.RefusalGroundPrefix = value;
                OnPropertyChanged(nameof(RefusalGroundPrefix));
            }
        }

        public string ProducerAlt
        {
            get { return Settings.ProducerAlt; }
            set
            {
                Settings.ProducerAlt = value;
                OnPropertyChanged(nameof(ProducerAlt));
            }
        }

        private static List<SettingsProfile> GetAbbyyOcrSettingsProfiles()
        {
            // A missing collection is treated as empty.
            var allProfiles = ProfilesCollection.OcrSettingsProfiles ?? new List<SettingsProfile>();
            var abbyyProfiles = allProfiles
                .Where(p =>
                {
                    var ocrProfile = p as OcrSettings;
                    return ocrProfile != null && (ocrProfile.IsDefault || ocrProfile.OcrEngineType == OcrEngineTypes.Abbyy);
                })
                .ToList();

            // Keeps default profiles and those whose OcrEngineType is OcrEngineTypes.Abbyy; for
            // example, [default A, other B, Abbyy C] gives [A, C], while [other B] alone falls
            // back to [B]. The fallback returns every profile, including ones that are not
            // OcrSettings.
            return abbyyProfiles.Count > 0 ? abbyyProfiles : allProfiles.ToList();
        }

        protected override void BrowseTestFile()
        {
            var browser = new BrowseHandler
            {
                DefaultExtension = ".pdf",
                DefaultFilter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*"
            };

            // Cancelling the dialog leaves the current test file unchanged.
            if (browser.OpenFileDialog())
            {
                TestFileName = browser.SelectedLocation;
            }
        }

        protected override async void ProcessTestFile()
        {
            try
            {
                // The check ignores case, so ".PDF" passes; the thrown exception lands in the
                // general catch and shows as a popup.
                if (!Path.GetExtension(TestFileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Redaction test only supports PDF files.");
                }

                // A new source per run; its token goes to both Task.Run and the Redactor.
                cts = new CancellationTokenSource();
                IsBusy = true;

                // Created on the calling thread, so SendMessage callbacks are posted back to that
                // thread's context.
                var progress = new Progress<ProgressMessage>(SendMessage);
                var processStart = DateTime.Now;

                InitializeProgressWindow(true, "Initializing redaction...");

                // The clone lets the trial run without changing the profile being edited.
                var settingsClone = ObjectCopier.Clone(Settings);
                settingsClone.IsDefault = false;
                // Replaced inside the task by the first medium's file name once redaction has
                // finished.
                var outputFile = TestFileName;

                await Task.Run(() =>
                {
                    var document = CreateTestDocumentProcess(TestFileName);
                    AddDummyRedactionZones(document.Attachments[0], TestFileName);

                    // The window belongs to the UI thread, so this background task reaches it
                    // through its Dispatcher.
                    progWindow?.Dispatcher.Invoke(() => progWindow.UpdateProgress("Running redaction activity...", 0, 100));

                    var redactor = new Redactor(progress, 0, cts.Token);
                    redactor.Execute(document, settingsClone, null);

                    outputFile = document.Attachments[0].Media[0].FileName;

                    // Truncates to whole seconds; 12.9 s reports as 12.
                    var elapsed = (int)(DateTime.Now - processStart).TotalSeconds;
                    progWindow?.Dispatcher.Invoke(() => progWindow.UpdateProgress($"Done in {elapsed}s.", 100, 100));

                    // Opened from the worker thread before the task returns, so it happens ahead
                    // of the completion message.
                    OpenOutputFile(outputFile);
                }, cts.Token);

                MessageHandler.SendMessage(
                    $"Redaction completed in {(int)(DateTime.Now - processStart).TotalSeconds} seconds. Output: {outputFile}");
            }
            catch (OperationCanceledException)
            {
                MessageHandler.SendMessage("Task cancelled.");
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            finally
            {
                // Runs on every path, including the early extension failure.
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                cts?.Dispose();
                IsBusy = false;
            }
        }

        private static BaseDocumentProcess CreateTestDocumentProcess(string fileName)
        {
            // The process holds a single attachment with one Medium for the file.
            var workflowDocument = new WorkflowDocument(Path.GetFileName(fileName), new Medium(fileName));
            var process = new BaseDocumentProcess
            {
                Attachments = new List<WorkflowDocument> { workflowDocument },
                CurrentAssignedDocumentTypes = workflowDocument.DocumentTypes,
                CurrentDocumentTypes = workflowDocument.DocumentTypes.ToList(),
                Info = new ImportInfo(ImportObjectTypes.File),
                StoredSelectedWorkflow = new Core.Settings.Workflow { IgnoreErrorDocuments = false }
            };

            return process;
        }

        private static void AddDummyRedactionZones(WorkflowDocument document, string fileName)
        {
            // Existing results are kept and the zones are appended.
            document.ExtractionResults ??= new ExtractionResults();

            var pageCount = GetPageCount(fileName);
            // Adds pages × 5 results; a 3-page PDF gets 15, named "Test redaction zone 1" to "5"
            // on each page.
            for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                for (var zoneIndex = 0; zoneIndex < _dummyZonePositions.Length; zoneIndex++)
                {
                    document.ExtractionResults.Results.Add(new ExtractionResult
                    {
                        ExtractionField = new ExtractionField { Name = $"Test redaction zone {zoneIndex + 1}" },
                        Alternatives = new List<IAlternative>
                        {
                            new Alternative
                            {
                                // Index 0 matches the single Medium created in
                                // CreateTestDocumentProcess.
                                MediaIndex = 0,
                                Value = DummyRefusalGround,
                                DisplayValue = DummyRefusalGround,
                                DescriptionValue = DummyRefusalGround,
                                Document = document,
                                Line = CreateDummyZoneLine(pageIndex, zoneIndex)
                            }
                        }
                    });
                }
            }
        }

        private static OcrLine CreateDummyZoneLine(int pageIndex, int zoneIndex)
        {
            // zoneIndex must be 0–4; for example, 2 gives left 0.12 and top 0.28, with width 0.2
            // and height 0.045.
            var (left, top) = _dummyZonePositions[zoneIndex];
            return new OcrLine
            {
                Words = new List<OcrWord>
                {
                    new OcrWord
                    {
                        PageIndex = pageIndex,
                        Left = left,
                        Top = top,
                        Width = DummyZoneWidth,
                        Height = DummyZoneHeight,
                        Text = DummyRefusalGround,
                        Confidence = 100
                    }
                }
            };
        }

        private static int GetPageCount(string fileName)
        {
            // Opens the PDF with Aspose.Pdf only to count its pages; the using statement releases
            // it immediately.
            using var doc = new Document(fileName);
            return doc.Pages.Count;
        }

        private static void OpenOutputFile(string fileName)
        {
            // Returns silently if the redaction produced no file at that path.
            if (!File.Exists(fileName))
            {
                return;
            }
            // UseShellExecute lets the shell open the file with its associated application instead
            // of running it as a program.
            System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = fileName, UseShellExecute = true });
        }
    }
}
