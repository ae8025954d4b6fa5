/*
 * Edits a recognition settings profile and runs test recognitions with it. The logic mode,
 * threading and resource limits, compression flag and zone locator are exposed as bindable
 * properties. Each setter writes straight into Settings and raises change notifications only when
 * the value actually changes, and the constructor builds five sub-profile selectors. A test on a
 * single file runs it through a separate, recognize and merge pipeline and then opens the result.
 * A CSV test instead lists source files, which are processed in groups by parent folder on
 * temporary copies, and a semicolon-separated report is written next to the CSV. Both test paths
 * share the inherited cts, IsBusy and progress window: they set these up at the start and release
 * them in finally.
 */
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneRemovalViewModel;
using System.Windows;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Common.Structures;
using System.Text;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels;

public class RecognitionViewModel : SettingsProfileViewModel
{
    /// <summary>
    /// Backing fields for the lazily created commands below, so each command is built once on first
    /// read and then reused by every binding.
    /// </summary>
    private DelegateCommand _setLogicCustomCommand;
    private DelegateCommand _setLogicAnonymizeCommand;
    private DelegateCommand _setLogicClassificationCommand;
    /// <summary>
    /// Cache for ZoneLocatorsList. It is filled on the first read and never rebuilt, so locators
    /// added to LocatorsCollection afterwards do not show up for this instance.
    /// </summary>
    private List<BaseLocator> _zoneLocatorsList;

    public RecognitionViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
    {
        // Each selector gets a resource title, the matching collection from ProfilesCollection,
        // the value currently stored in Settings, the editor view model type, the owning settings
        // and this view model as parent.
        OcrSettingsVm = new ProfileStringSelectViewModel(Properties.Resources.OcrSettingsView_Title, ProfilesCollection.OcrSettingsProfiles, Settings.OcrSettings, typeof(OcrSettingsViewModel), Settings, this);
        BarcodeSettingsVm = new ProfileStringSelectViewModel(Properties.Resources.BarcodeSettingsView_Title, ProfilesCollection.BarcodeSettingsProfiles, Settings.BarcodeSettings, typeof(BarcodeSettingsViewModel), Settings, this);
        ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Properties.Resources.ImageCleanUpAdvancedView_ImageCleanup_Title, ProfilesCollection.ImageCleanupAdvancedSettingsProfiles, Settings.ImageCleanupAdvancedSettings, typeof(ImageCleanupSettingsViewModels.ImageCleanupAdvancedSettingsViewModel), Settings, this);
        PdfExportSettingsVm = new ProfileStringSelectViewModel(Properties.Resources.PDFExportSettings_Title, ProfilesCollection.PdfExportSettingsProfiles, Settings.PdfExportSettings, typeof(ConvertSettingsViewModels.PdfExportSettingsViewModel), Settings, this);
        ZoneRemovalSettingsVm = new ProfileStringSelectViewModel(Properties.Resources.ZoneRemovalSettings_Title, ProfilesCollection.ZoneRemovalSettingsProfiles, Settings.ZoneRemovalSettings, typeof(ZoneRemovalViewModel.ZoneRemovalViewModel), Settings, this);
    }

    /// <summary>
    /// Cast with as: if the profile passed in is not a RecognitionSettings, this is null, and the
    /// constructor's reads of Settings throw NullReferenceException.
    /// </summary>
    public RecognitionSettings Settings => SelectedProfile as RecognitionSettings;

    public RecognitionLogic Logic
    {
        get => Settings.Logic;
        // Returns early when nothing changes. Otherwise it notifies Logic and all five derived
        // properties, because those are computed from Settings.Logic and have no setters of their
        // own; leaving one out would leave that binding stale.
        set
        {
            if (Settings.Logic == value)
                return;
            Settings.Logic = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsCustomLogic));
            OnPropertyChanged(nameof(IsAnonymizeLogic));
            OnPropertyChanged(nameof(IsClassificationLogic));
            OnPropertyChanged(nameof(CustomLogicVisibility));
            OnPropertyChanged(nameof(AnonymizeOrClassificationLogicVisibility));
        }
    }

    public bool IsCustomLogic => Settings.Logic == RecognitionLogic.Custom;
    public bool IsAnonymizeLogic => Settings.Logic == RecognitionLogic.Anonymize;
    public bool IsClassificationLogic => Settings.Logic == RecognitionLogic.Classification;
    public Visibility CustomLogicVisibility => IsCustomLogic ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Collapsed for Anonymize or Classification, Visible otherwise. With Custom logic, both this
    /// and CustomLogicVisibility are Visible.
    /// </summary>
    public Visibility AnonymizeOrClassificationLogicVisibility => IsAnonymizeLogic || IsClassificationLogic ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// These commands can always execute, and they go through the Logic setter so that every
    /// dependent notification fires.
    /// </summary>
    public DelegateCommand SetLogicCustomCommand => _setLogicCustomCommand ??= new DelegateCommand(_ => { Logic = RecognitionLogic.Custom; }, _ => true);
    public DelegateCommand SetLogicAnonymizeCommand => _setLogicAnonymizeCommand ??= new DelegateCommand(_ => { Logic = RecognitionLogic.Anonymize; }, _ => true);
    public DelegateCommand SetLogicClassificationCommand => _setLogicClassificationCommand ??= new DelegateCommand(_ => { Logic = RecognitionLogic.Classification; }, _ => true);

    /// <summary>
    /// The setters in this group store values unvalidated, so a zero or out-of-range count or
    /// percentage reaches Settings as given.
    /// </summary>
    public bool UsePhysicalCoresOnly
    {
        get => Settings.UsePhysicalCoresOnly;
        set
        {
            if (Settings.UsePhysicalCoresOnly != value)
            {
                Settings.UsePhysicalCoresOnly = value;
                OnPropertyChanged();
            }
        }
    }

    public int ThreadCount
    {
        get => Settings.ThreadCount;
        set
        {
            if (Settings.ThreadCount != value)
            {
                Settings.ThreadCount = value;
                OnPropertyChanged();
            }
        }
    }

    public int MaxCpuUsage
    {
        get => Settings.MaxCpuUsage;
        set
        {
            if (Settings.MaxCpuUsage != value)
            {
                Settings.MaxCpuUsage = value;
                OnPropertyChanged();
            }
        }
    }

    public int MaxMemUsage
    {
        get => Settings.MaxMemUsage;
        set
        {
            if (Settings.MaxMemUsage != value)
            {
                Settings.MaxMemUsage = value;
                OnPropertyChanged();
            }
        }
    }

    public bool EnhancedCompression
    {
        get => Settings.EnhancedCompression;
        set
        {
            if (Settings.EnhancedCompression != value)
            {
                Settings.EnhancedCompression = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// All five are assigned in the constructor. Their setters raise no change notification, so a
    /// replacement made after binding is not seen by the view.
    /// </summary>
    public ProfileStringSelectViewModel OcrSettingsVm { get; set; }
    public ProfileStringSelectViewModel BarcodeSettingsVm { get; set; }
    public ProfileStringSelectViewModel ImageCleanupSettingsVm { get; set; }
    public ProfileStringSelectViewModel PdfExportSettingsVm { get; set; }
    public ProfileStringSelectViewModel ZoneRemovalSettingsVm { get; set; }

    /// <summary>
    /// When no locator is stored, the getter returns the "&lt;None&gt;" placeholder at index 0, so
    /// a bound selector never receives null.
    /// </summary>
    public ILocator SelectedZoneLocator
    {
        get
        {
            if (Settings.ZoneLocator == null)
                return ZoneLocatorsList.First();
            return Settings.ZoneLocator;
        }
        set
        {
            // Settings.ZoneLocator is null when nothing is set, so picking the placeholder still
            // counts as a change and stores Guid.Empty.
            if (Settings.ZoneLocator != value)
            {
                // The placeholder is recognised by its name, ignoring case, rather than by
                // reference. The setter writes ZoneLocatorId, not ZoneLocator; a null value throws
                // here.
                if (value.Name.Equals("<None>", StringComparison.InvariantCultureIgnoreCase))
                    Settings.ZoneLocatorId = Guid.Empty;
                else
                    Settings.ZoneLocatorId = value.Id;
                OnPropertyChanged();
            }
        }
    }

    public List<BaseLocator> ZoneLocatorsList
    {
        get
        {
            if (_zoneLocatorsList == null)
            {
                // The list is sorted by name first; the placeholder is inserted afterwards at
                // index 0 so it stays first whatever the sort order.
                _zoneLocatorsList = LocatorsCollection.ZoneLocators.OrderBy(p => p.Name).ToList();
                _zoneLocatorsList.Insert(0, new ZoneLocator { Name = "<None>" });
            }
            return _zoneLocatorsList;
        }
    }

    /// <summary>
    /// Browse for test file (PDF or CSV)
    /// </summary>
    protected override void BrowseTestFile()
    {
        // The filter offers PDF first and CSV second; choosing a CSV later switches
        // ProcessTestFile into batch mode.
        BrowseHandler browse = new()
        {
            DefaultExtension = ".pdf",
            DefaultFilter = "PDF Files (*.pdf)|*.pdf|CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
        };

        // TestFileName changes only when the dialog returns true, so cancelling keeps the previous
        // file.
        if (browse.OpenFileDialog())
            TestFileName = browse.SelectedLocation;
    }

    /// <summary>
    /// Process test file using the Recognition logic + OCR settings.
    /// When the test file is a CSV, the paths it lists are processed in batch
    /// and the result (source, output, modified flag, elapsed, error) is written
    /// to a timestamped CSV report next to the CSV file.
    /// </summary>
    protected override async void ProcessTestFile()
    {
        // The extension test ignores case, so ".CSV" also goes to batch mode. Batch mode handles
        // its own exceptions, so nothing escapes this async void method from that branch.
        if (string.Equals(Path.GetExtension(TestFileName), ".csv", StringComparison.OrdinalIgnoreCase))
        {
            await ProcessTestFileCsvBatch();
            return;
        }

        try
        {
            // A fresh token source is made for each run. Its token is passed to Task.Run and to
            // every Separator and Merger, and it is disposed in finally.
            cts = new CancellationTokenSource();
            IsBusy = true;

            var progress = new Progress<ProgressMessage>(data => SendMessage(data));
            DateTime processStart = DateTime.Now;

            InitializeProgressWindow(true, "Initializing recognition...");

            // The run uses a clone with IsDefault cleared, not the edited Settings object itself.
            var settingsClone = ObjectCopier.Clone(Settings);
            settingsClone.IsDefault = false;

            // Build a minimal WorkflowDocument with the test file as a single medium
            var testDoc = new WorkflowDocument(Path.GetFileName(TestFileName), new Medium(TestFileName));
            var docProcess = new BaseDocumentProcess();
            // The same Unclassified instance is assigned to both the process and the document.
            var unclassifiedType = new DocumentType("Unclassified");
            docProcess.CurrentAssignedDocumentTypes = new List<DocumentType> { unclassifiedType };
            testDoc.DocumentTypes = new List<DocumentType> { unclassifiedType };
            testDoc.DocumentState = new DocumentState();
            docProcess.Attachments = new List<WorkflowDocument> { testDoc };

            // Starts as the input path, so if the run exports no media, the input file itself is
            // opened.
            string outputFile = TestFileName;

            await Task.Run(() =>
            {
                var separationSettings = new Brateria.Enterprise.Activities.Separation.Settings.SeparationSettings
                {
                    SeparationType = Brateria.Enterprise.Activities.Separation.Settings.SeparationTypes.Fixed,
                    IsSplitMediaOnly = true
                };

                // The processor receives two callbacks. The first splits a document's first medium
                // into pages with Fixed, media-only separation. The second merges the recognized
                // pages back into a PDF using the clone's EnhancedCompression flag, and each
                // callback builds a fresh worker with the shared progress and token.
                var processor = new Brateria.Enterprise.Activities.Recognition.EnginePoolProcessor(
                    progress, 0, cts.Token,
                    doc => new Brateria.Enterprise.Activities.Separation.Separator(progress, 0, cts.Token).SeparatePages(doc, separationSettings, doc.Media[0], null),
                    doc => new Brateria.Enterprise.Activities.Merge.Merger(progress, 0, cts.Token).MergePdfAfterRecognition(doc, settingsClone.EnhancedCompression));

                // This code runs on a pool thread, so window updates are marshalled through the
                // window's Dispatcher; the null-conditional lets it run with no window.
                progWindow?.Dispatcher.Invoke(() => progWindow.UpdateProgress("Running recognition activity...", 0, 100));
                processor.Execute(docProcess, settingsClone, null);

                // Take the first medium of the resulting documents
                outputFile = docProcess.CurrentExportDocuments
                    .SelectMany(d => d.Media.Cast<Medium>())
                    .FirstOrDefault()?.FileName ?? TestFileName;

                int elapsed = (int)(DateTime.Now - processStart).TotalSeconds;
                // Sums the words on every page of every OCR result of every exported medium. For
                // example, 2 media of 3 pages with 100 words each give 600.
                int wordCount = docProcess.CurrentExportDocuments
                    .SelectMany(d => d.Media.Cast<Medium>())
                    .SelectMany(m => m.OcrResults)
                    .Sum(r => r.Pages.Sum(p => p.Words.Count));

                progWindow?.Dispatcher.Invoke(() =>
                    progWindow.UpdateProgress($"Done in {elapsed}s – {wordCount} words extracted.", 100, 100));

                // The file is opened with its associated application through shell execute, and
                // only if it exists.
                if (File.Exists(outputFile))
                    System.Diagnostics.Process.Start(new ProcessStartInfo(outputFile) { UseShellExecute = true });

            }, cts.Token);

            // Elapsed time is measured again here, so it also covers the launch step and can
            // exceed the figure shown in the window.
            MessageHandler.SendMessage($"Recognition completed in {(int)(DateTime.Now - processStart).TotalSeconds} seconds.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a plain message rather than as an error popup.
            MessageHandler.SendMessage("Task cancelled.");
        }
        catch (Exception ex)
        {
            MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, ex.Message);
        }
        finally
        {
            // Runs on success, cancellation and error alike: it closes the window on its own
            // thread, disposes the token source and clears IsBusy.
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            cts?.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Batch mode: the selected test file is a CSV that lists one source file per line.
    /// The files are grouped by their parent folder and each group is run through the
    /// same Separation → Recognition → Merge pipeline as the single-file path, on temporary
    /// copies. Recognized media are copied next to the CSV file under their last folder
    /// segments, and every per-file outcome is appended to a row of an in-memory
    /// batch report, which is exported to a single timestamped CSV once processing ends.
    /// </summary>
    private async Task ProcessTestFileCsvBatch()
    {
        try
        {
            cts = new CancellationTokenSource();
            IsBusy = true;

            var progress = new Progress<ProgressMessage>(data => SendMessage(data));
            // Assumes TestFileName has a directory part; the report, the working folder and all
            // copied outputs go under it.
            var csvDir = Path.GetDirectoryName(TestFileName)!;
            // Second-resolution timestamp, so two runs within the same second share a report name
            // and the later write replaces the earlier report.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string reportPath = Path.Combine(csvDir, $"recognition_report_{timestamp}.csv");

            // Engine workers run on temporary copies — the user's source files stay untouched.
            string workingDir = Path.Combine(csvDir, "_working");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(workingDir);

            // Each trimmed, non-blank line is one path. Duplicates are kept, so a path listed
            // twice is processed twice.
            var filePaths = File.ReadAllLines(TestFileName)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();

            // Group jobs by the name of their parent directory (the dossier).
            var groups = filePaths
                .GroupBy(p =>
                {
                    // Slashes are normalised before splitting, and the parent folder name becomes
                    // the key. "D:\A\Dossier1\f.pdf" gives "Dossier1", while a bare "f.pdf" gives
                    // "__ungrouped__". Same-named folders on different paths share a group.
                    var segs = p.Replace('/', '\\').Split('\\');
                    return segs.Length >= 2 ? segs[^2] : "__ungrouped__";
                })
                .ToList();

            InitializeProgressWindow(true, $"Batch recognition – 0 / {filePaths.Count} ({groups.Count} dossier(s))");

            // Header of a semicolon-separated report. This is why error messages have ';' replaced
            // by ',' before they are added, keeping every row at five fields.
            var reportLines = new List<string>
            {
                "SourcePath;OutputPath;Modified;ElapsedSeconds;Error"
            };

            await Task.Run(() =>
            {
                // One clone, made on the worker thread, is shared by every group.
                var settingsClone = ObjectCopier.Clone(Settings);
                settingsClone.IsDefault = false;

                var separationSettings = new Brateria.Enterprise.Activities.Separation.Settings.SeparationSettings
                {
                    SeparationType = Brateria.Enterprise.Activities.Separation.Settings.SeparationTypes.Fixed,
                    IsSplitMediaOnly = true
                };

                // Counts every file reported so far, including missing and failed ones, and drives
                // the progress value against filePaths.Count.
                int processedFiles = 0;

                foreach (var group in groups)
                {
                    // Cancellation is checked between groups; the processor also receives the
                    // token.
                    cts.Token.ThrowIfCancellationRequested();

                    var groupPaths = group.ToList();

                    // Each group gets a new process, so the group's files run in a single Execute
                    // call.
                    var unclassifiedType = new DocumentType("Unclassified");
                    var docProcess = new BaseDocumentProcess
                    {
                        CurrentAssignedDocumentTypes = new List<DocumentType> { unclassifiedType }
                    };
                    // Maps each queued document back to its original path, so report rows and
                    // output locations use the source path, not the temp copy.
                    var jobToSource = new Dictionary<WorkflowDocument, string>();
                    var pendingWorkingFiles = new List<string>();

                    foreach (string sourcePath in groupPaths)
                    {
                        // A missing file gets a row with an empty output, Modified False and
                        // elapsed 0. It counts as processed and is never queued.
                        if (!File.Exists(sourcePath))
                        {
                            reportLines.Add($"{sourcePath};;False;0;File not found");
                            processedFiles++;
                            continue;
                        }

                        // Collision-free temp file name — the original file stays untouched
                        string workingFile = Path.Combine(workingDir, $"{Guid.NewGuid():N}_{Path.GetFileName(sourcePath)}");
                        try
                        {
                            // The GUID prefix already makes the name new, so overwrite only
                            // matters if a leftover file with the same name exists.
                            File.Copy(sourcePath, workingFile, overwrite: true);
                        }
                        catch (Exception ex)
                        {
                            // An unreadable or locked source gets its own error row; the rest of
                            // the group still runs.
                            try { if (File.Exists(workingFile)) File.Delete(workingFile); } catch { }
                            reportLines.Add($"{sourcePath};;False;0;{ex.Message.Replace(';', ',')}");
                            processedFiles++;
                            continue;
                        }
                        pendingWorkingFiles.Add(workingFile);

                        var testDoc = new WorkflowDocument(Path.GetFileName(sourcePath), new Medium(workingFile))
                        {
                            DocumentTypes = new List<DocumentType> { unclassifiedType },
                            DocumentState = new DocumentState()
                        };
                        docProcess.Attachments.Add(testDoc);
                        jobToSource[testDoc] = sourcePath;
                    }

                    // If every file in the group was missing or failed to copy, the processor is
                    // not run for this group.
                    if (!docProcess.Attachments.Any())
                        continue;

                    // The count shows files finished before this group, so the bar moves only as
                    // whole groups complete.
                    progWindow?.Dispatcher.Invoke(() =>
                        progWindow.UpdateProgress($"Processing dossier '{group.Key}' – {groupPaths.Count} file(s) | total {processedFiles}/{filePaths.Count}", processedFiles, filePaths.Count));

                    // Timed per group, so every file in a group reports the same ElapsedSeconds:
                    // the group's time, not its own.
                    DateTime batchStart = DateTime.Now;
                    try
                    {
                        var processor = new Brateria.Enterprise.Activities.Recognition.EnginePoolProcessor(
                            progress, 0, cts.Token,
                            doc => new Brateria.Enterprise.Activities.Separation.Separator(progress, 0, cts.Token).SeparatePages(doc, separationSettings, doc.Media[0], null),
                            doc => new Brateria.Enterprise.Activities.Merge.Merger(progress, 0, cts.Token).MergePdfAfterRecognition(doc, settingsClone.EnhancedCompression));

                        processor.Execute(docProcess, settingsClone, null);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown and aborts the whole batch. The finally below
                        // still deletes temp copies, but no report is written, because the write
                        // happens after the loop.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure fails the whole group: each of its sources gets a row
                        // with the same message, and the loop moves on to the next group.
                        foreach (var sourceP in jobToSource.Values)
                            reportLines.Add($"{sourceP};;False;0;{ex.Message.Replace(';', ',')}");
                        processedFiles += jobToSource.Count;
                        continue;
                    }
                    finally
                    {
                        // Deletes only the copied inputs listed for this group; the loop below
                        // still reads job.Media afterwards.
                        foreach (var wf in pendingWorkingFiles)
                        {
                            try { if (File.Exists(wf)) File.Delete(wf); } catch { }
                        }
                    }

                    // Measured after the temp-copy cleanup, so the deletion time is included.
                    int elapsedSeconds = (int)(DateTime.Now - batchStart).TotalSeconds;

                    // Copy each source's recognized medium next to the CSV file, preserving the
                    // last three path segments (drive or parent folder, dossier folder, file name).
                    foreach (var (job, sourcePath) in jobToSource)
                    {
                        string recognizedPath = string.Empty;
                        bool modified = false;
                        string copyError = string.Empty;

                        try
                        {
                            // Only the first medium of each processed document is considered.
                            string workingRecognized = job.Media.Cast<Medium>().FirstOrDefault()?.FileName ?? string.Empty;

                            // A result counts as modified only if its file name contains "_m0000",
                            // ignoring case, and the file exists. Otherwise the row shows Modified
                            // False and an empty output with no error.
                            if (!string.IsNullOrEmpty(workingRecognized) && Path.GetFileName(workingRecognized).Contains("_m0000", StringComparison.OrdinalIgnoreCase) && File.Exists(workingRecognized))
                            {
                                modified = true;

                                // Example: "D:\Scans\Dossier1\a.pdf" gives "Scans", "Dossier1" and
                                // "a.pdf", and the result is copied to
                                // csvDir\Scans\Dossier1\a.pdf. Two sources with the same last
                                // three segments overwrite each other, and the later one wins.
                                var segs = sourcePath.Replace('/', '\\').Split('\\');
                                if (segs.Length >= 3)
                                {
                                    string drive = segs[^3];
                                    string dossier = segs[^2];
                                    string fileName = segs[^1];
                                    string destDir = Path.Combine(csvDir, drive, dossier);
                                    Directory.CreateDirectory(destDir);
                                    recognizedPath = Path.Combine(destDir, fileName);
                                    File.Copy(workingRecognized, recognizedPath, overwrite: true);
                                }
                                else
                                {
                                    // With fewer than three segments, the result goes straight
                                    // into csvDir under the source file name.
                                    recognizedPath = Path.Combine(csvDir, Path.GetFileName(sourcePath));
                                    File.Copy(workingRecognized, recognizedPath, overwrite: true);
                                }

                                // The result has been copied — remove the temporary one
                                try { File.Delete(workingRecognized); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The message, with semicolons swapped for commas, fills the Error
                            // column. Modified and recognizedPath keep whatever was set before the
                            // failure.
                            copyError = ex.Message.Replace(';', ',');
                        }

                        // Exactly one row is written per queued job, whether its copy succeeded or
                        // not.
                        reportLines.Add($"{sourcePath};{recognizedPath};{modified};{elapsedSeconds};{copyError}");
                        processedFiles++;
                    }
                }

                progWindow?.Dispatcher.Invoke(() =>
                    progWindow.UpdateProgress("Writing report...", filePaths.Count, filePaths.Count));

                // The report is written once, as UTF-8, after all groups finish.
                File.WriteAllLines(reportPath, reportLines, Encoding.UTF8);

                // Remove the working folder when nothing is left in it
                try
                {
                    // The working folder is removed only when empty; leftover files from failed
                    // deletions keep it in place.
                    if (Directory.Exists(workingDir) && !Directory.EnumerateFileSystemEntries(workingDir).Any())
                        Directory.Delete(workingDir);
                }
                catch { }
            }, cts.Token);

            // Counts data rows whose third field is "True" (bool.TrueString), skipping the header.
            // For example, "x;y;True;12;" counts and "x;;False;0;File not found" does not.
            int modifiedCount = reportLines.Skip(1).Count(l => l.Split(';')[2] == bool.TrueString);
            MessageHandler.SendMessage($"Batch recognition done – {modifiedCount}/{filePaths.Count} file(s) modified. Report: {reportPath}");
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation aborts the batch. The report file is not written in this
            // case.
            MessageHandler.SendMessage("Batch task cancelled.");
        }
        catch (Exception ex)
        {
            MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, ex.Message);
        }
        finally
        {
            // Same cleanup as the single-file path: close the window, dispose the token source and
            // clear IsBusy.
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            cts?.Dispose();
            IsBusy = false;
        }
    }
}
