/*
 * Edits the settings of a class locator in the designer and runs it against test documents. Its
 * properties read and write the locator's settings and raise change notifications. Changing
 * ModelFolder clears the chosen model and refreshes the list of model subfolders. ProcessTestFile
 * runs one file and ProcessLocatorMulti runs each selected test document; both load OCR results,
 * execute the locator, store the OCR results again and wrap the locator results in Results.
 * UpdateResultsFile writes "FileName;Type" lines to a semicolon-separated file, and
 * ProcessResultsFile reads such a file back to score Results against it.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class ClassLocatorViewModel : BaseLocatorViewModel
{
    #region Properties

    /// <summary>
    /// Uses an "as" cast, so this is null when Locator is not a ClassLocator; every property below
    /// dereferences it without a null check.
    /// </summary>
    public ClassLocator Settings => Locator as ClassLocator;

    public bool EnableSelfLearning
    {
        get { return Settings.EnableSelfLearning; }
        set
        {
            Settings.EnableSelfLearning = value;
            OnPropertyChanged(nameof(EnableSelfLearning));
        }
    }

    public LocatorOcrTypes LocatorOcrType
    {
        get { return Settings.LocatorOcrType; }
        set
        {
            // Raises a notification only when the value actually changes.
            if (Settings.LocatorOcrType != value)
            {
                Settings.LocatorOcrType = value;
                OnPropertyChanged(nameof(LocatorOcrType));
            }
        }
    }

    private RadObservableCollection<LocatorClassResultViewModel> _results;

    /// <summary>
    /// Created on first access and then kept, so bound views see later Clear and Add calls on the
    /// same instance.
    /// </summary>
    public RadObservableCollection<LocatorClassResultViewModel> Results
    => _results ??= [];

    public Visibility PerformOcrVisibility => Visibility.Visible;

    private ProfileStringSelectViewModel _recognitionSettingsVm;
    public ProfileStringSelectViewModel
    RecognitionSettingsVm
    {
        get { return _recognitionSettingsVm; }
        set
        {
            if (_recognitionSettingsVm != value)
            {
                _recognitionSettingsVm = value;
                OnPropertyChanged(nameof(RecognitionSettingsVm));
            }
        }
    }


    public string ModelFolder
    {
        get
        {
            return Settings.ModelFolder;
        }

        set
        {
            // The early return skips all notifications for an equal value. Setting
            // SelectedActiveModel to null makes its getter report "Active", and the
            // ActiveModelsList notification makes bindings list the subfolders of the new folder.
            if (Settings.ModelFolder == value) return;
            Settings.ModelFolder = value;
            OnPropertyChanged(nameof(ModelFolder));
            SelectedActiveModel = null;
            OnPropertyChanged(nameof(SelectedActiveModel));
            OnPropertyChanged(nameof(ActiveModelsList));
        }
    }

    public ILocator SelectedLocatorPageIgnore
    {
        get
        {
            // A null stored value maps to the "<None>" placeholder at index 0 of the list.
            if (Settings.LocatorPageIgnore == null)
                return LocatorPageIgnoreList.First();
            return Settings.LocatorPageIgnore;
        }

        set
        {
            if (Settings.LocatorPageIgnore != value)
            {
                // Any name starting with "<" counts as the placeholder and is stored as null. The
                // value must be non-null, because its Name is read.
                if (value.Name.StartsWith("<"))
                    Settings.LocatorPageIgnore = null;
                else
                    Settings.LocatorPageIgnore = value;

                OnPropertyChanged(nameof(SelectedLocatorPageIgnore));
            }
        }
    }

    private List<BaseLocator> _locatorsPageIgnoreList;

    public List<BaseLocator> LocatorPageIgnoreList
    {
        get
        {
            if (_locatorsPageIgnoreList == null)
            {
                // Built once and cached, so later changes to LocatorsCollection do not appear
                // here. Union drops duplicates, and the result is sorted by name before the
                // placeholder is put first.
                _locatorsPageIgnoreList =
                [.. LocatorsCollection.FormatLocators
                    .Union(LocatorsCollection.ComboLocators)
                    .OrderBy(p => p.Name)];
                _locatorsPageIgnoreList.Insert(0, new FormatLocator() { Name = "<None>" });
            }

            return _locatorsPageIgnoreList;
        }
    }

    public string SearchablePages
    {
        get { return Settings.Region.SearchablePages; }
        set
        {
            if (Settings.Region.SearchablePages != value)
            {
                Settings.Region.SearchablePages = value;
                OnPropertyChanged(nameof(SearchablePages));
            }
        }
    }

    public string SelectedActiveModel
    {
        get
        {
            // A null ActiveModel is shown as "Active".
            return Settings.ActiveModel ?? "Active";
        }
        set
        {
            if (Settings.ActiveModel != value)
            {
                Settings.ActiveModel = value;
                OnPropertyChanged(nameof(SelectedActiveModel));
            }
        }
    }

    public List<string> ActiveModelsList
    {
        get
        {
            // Rebuilt on every read. It returns null, not an empty list, when the Models subfolder
            // is missing; otherwise it returns the subfolder names, so Models\A and Models\B give
            // ["A", "B"]. Path.Combine throws if ModelFolder is null.
            if (!Directory.Exists(Path.Combine(ModelFolder, "Models")))
                return null;

            var dirs = new DirectoryInfo(Path.Combine(ModelFolder, "Models")).GetDirectories();
            return [.. dirs.Select(p => p.Name)];
        }
    }

    #region Commands

    private DelegateCommand _browserModelFolderCommand;
    public DelegateCommand BrowseModelFolderCommand
    {
        get
        {
            // Created on first access and always executable.
            return _browserModelFolderCommand ?? (_browserModelFolderCommand = new DelegateCommand(p =>
            {
                BrowseModelFolder();
            }, p => true));
        }
    }

    #endregion

    #endregion

    #region Constructors

    public ClassLocatorViewModel(BaseLocator locator) : base(locator)
    {
        // The selector is bound to the OCR settings profiles and to the locator's current
        // OcrSettings, and receives the locator and this view model.
        RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings",
            ProfilesCollection.OcrSettingsProfiles, Settings.OcrSettings, typeof(RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels.OcrSettingsViewModel), Locator, this);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Opens a file dialog for CSV files that starts in the folder of the current results file when
    /// that folder exists. ResultsFileName changes only when the dialog is confirmed.
    /// </summary>
    private void BrowseResultsFile()
    {
        var handler = new BrowseHandler
        {
            DefaultExtension = ".csv",
            DefaultFilter = "Csv Files (.csv)|*.csv"
        };
        if (!string.IsNullOrWhiteSpace(ResultsFileName) && Directory.Exists(Path.GetDirectoryName(ResultsFileName)))
        {
            handler.InitialDirectory = Path.GetDirectoryName(ResultsFileName);
        }

        if (handler.OpenFileDialog())
        {
            ResultsFileName = handler.SelectedLocation;
        }
    }

    private void BrowseModelFolder()
    {
        var handler = new BrowseHandler();
        if (!string.IsNullOrWhiteSpace(ModelFolder) && Directory.Exists(ModelFolder))
        {
            handler.InitialDirectory = ModelFolder;
        }

        // Assigning through the ModelFolder property, not the setting, also resets the active
        // model and refreshes the model list.
        if (handler.FolderBrowserDialog())
        {
            ModelFolder = handler.SelectedLocation;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The base is disposed before the recognition settings view model, and nothing is
            // released when disposing is false.
            base.Dispose(true);
            RecognitionSettingsVm?.Dispose();
        }
    }

    protected override void ProcessTestFile()
    {
        // A local token source that is disposed in finally in every outcome.
        var cancelSource = new CancellationTokenSource();
        try
        {
            var consoleProgress = new ConsoleProgress<ProgressMessage>(data =>
            {
                SendMessage(data);
            });

            // The OCR results are loaded before the workflow document exists and are then attached
            // to its first media.
            var ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

            var sw = new Stopwatch();
            var wfd = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);

            wfd.Media[0].OcrResults = ocrResults;

            // Timing starts after OCR loading and stops after the progress window closes. It
            // covers validation and execution but not the storing of OCR results.
            sw.Start();
            InitializeProgressWindow(true, "Executing locator ...");
            // All validation messages are joined by newlines into one exception. The general catch
            // then closes the progress window and shows that text.
            var messages = Locator.Validate();
            if (messages.Any())
            {
                throw new Exception(string.Join(Environment.NewLine, messages.Select(p => p.ErrString)));
            }

            Locator.Execute(null, [wfd], 0, consoleProgress, cancelSource.Token);
            // The close is marshalled through the window's Dispatcher so it runs on the window's
            // thread.
            progWindow.Dispatcher.Invoke(progWindow.Close);
            sw.Stop();

            OcrResultHandler.StoreOcrResults(wfd);

            // Results is rebuilt from the locator's results. Each result gets the test file path
            // and the document before it is wrapped.
            Results.Clear();

            ((ClassLocator)Locator).Results.ForEach(p => p.FileNameFull = TestFileName);
            ((ClassLocator)Locator).Results.ForEach(p => p.Document = wfd);
            ((ClassLocator)Locator).Results.ForEach(p => Results.Add(new LocatorClassResultViewModel(p, this)));

            // Milliseconds divided by 1000f give fractional seconds, so 2350 ms is shown as 2.35.
            MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title, string.Format(Resources.Message_TestCompleted, sw.ElapsedMilliseconds / 1000f));
        }
        catch (AggregateException ex)
        {
            // A cancellation anywhere among the inner exceptions gives a plain message. Otherwise
            // only the first inner exception's message is shown. The ?. covers a null window field
            // when the failure comes before the window is assigned.
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            if (ex.InnerExceptions.Any(p => p is OperationCanceledException))
                MessageHandler.SendMessage("Task cancelled");
            else
                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.InnerException.Message);
        }
        catch (OperationCanceledException)
        {
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            MessageHandler.SendMessage("Task cancelled");
        }
        catch (Exception ex)
        {
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
        }
        finally
        {
            cancelSource.Dispose();
            // Cleared in every outcome, success or failure.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Adds exactly one entry per selected document: the first locator result, or an empty result
    /// that carries only the file and the document. It uses the cts field's token, has no catch, so
    /// exceptions reach the caller, and always returns null.
    /// </summary>
    protected override string ProcessLocatorMulti(IProgress<ProgressMessage> progress)
    {
        Results.Clear();
        // A snapshot, so the total and the loop see the same documents.
        var selectedDocuments = TestDocumentsViewModel.Instance.Documents.Where(p => p.IsSelected).ToList();

        var counter = 0;
        var total = selectedDocuments.Count();
        foreach (var doc in selectedDocuments)
        {
            counter++;
            // The counter is incremented first, so progress is 1-based, as in 1 of 3. progWindow
            // must already exist here.
            progWindow.UpdateProgress(string.Format(Resources.LocatorView_ProcessingDocument, counter, total, doc.Name), counter, total);

            var ocrResults = OcrResultHandler.LoadOcrResults(doc.FullName, UseExistingRecogFiles);
            var wfd = new WorkflowDocument(Path.GetFileName(doc.FullName), doc.FullName);
            wfd.Media[0].OcrResults = ocrResults;

            Locator.Execute(null, [wfd], 0, progress, cts.Token);
            OcrResultHandler.StoreOcrResults(wfd);

            var res = ((ClassLocator)Locator).Results?.FirstOrDefault();
            if (res != null)
            {
                res.FileNameFull = doc.FullName;
                res.Document = wfd;
                Results.Add(new LocatorClassResultViewModel(res, this));
            }
            else
            {
                Results.Add(new LocatorClassResultViewModel(new ClassLocatorResult()
                {
                    FileNameFull = doc.FullName,
                    Document = wfd
                }, this));
            }
        }
        return null;
    }

    /// <summary>
    /// The first line holds the column titles, and each later row is matched to a result by file
    /// name, ignoring case. Every column from the second on goes into MatchList under its title,
    /// and only the second column is compared with the result's Type. countIncorrect counts rows
    /// whose file name matches no result.
    /// </summary>
    protected override void ProcessResultsFile()
    {
        try
        {
            var countCorrect = 0;
            var countIncorrect = 0;

            // MatchLists are emptied first, so a repeated check does not add to old entries.
            Results.ToList().ForEach(p => p.MatchList.Clear());

            // An empty file throws on strings[0]; the catch below reports it.
            var strings = File.ReadAllLines(ResultsFileName);
            var titles = strings[0].Split(';');
            for (int i = 1; i < strings.Count(); i++)
            {
                var split = strings[i].Split(';');
                var item = Results.FirstOrDefault(p => p.Result.FileName.Equals(split[0], StringComparison.InvariantCultureIgnoreCase));
                if (item != null)
                {
                    var scoreCorrect = true;
                    for (int j = 1; j < split.Length; j++)
                    {
                        if (j == 1)
                        {
                            // A null Type counts as a mismatch through "?? true". A Type of
                            // "Invoice" against the cell " invoice " matches after trimming and
                            // case-insensitive comparison.
                            if (!item.Result.Type?.Equals(split[1].Trim(), StringComparison.InvariantCultureIgnoreCase) ?? true)
                                scoreCorrect = false;
                        }

                        item.MatchList.Add(titles[j], split[j].Trim());
                    }

                    if (scoreCorrect)
                        countCorrect++;
                }
                else
                {
                    countIncorrect++;
                }
            }

            // Clearing and re-adding the same items raises collection change notifications, so
            // bound views read the updated MatchLists again.
            var tmp = Results.ToList();
            Results.Clear();
            Results.AddRange(tmp);

            // For example, with 10 results and 6 correct, the third value is 10 - 6 = 4.
            MessageHandler.SendPopupMessage(Resources.Message_LocatorResults_Title,
                string.Format(Resources.Message_LocatorResults,
                    Results.Count,
                    countCorrect,
                    (Results.Count - countCorrect),
                    countIncorrect));
        }
        catch (Exception ex)
        {
            MessageHandler.SendPopupError("Error checking results file", ex.Message);
        }
    }

    protected override void UpdateResultsFile()
    {
        try
        {
            // When there is no file, the user picks a location and a header line is written. If
            // the dialog is cancelled, the write uses the unchanged ResultsFileName, and an empty
            // name throws into the catch.
            if (string.IsNullOrWhiteSpace(ResultsFileName) || !File.Exists(ResultsFileName))
            {
                var saveFileDialog = new SaveFileDialog
                {
                    DefaultExt = ".csv",
                    Filter = "Csv Files (.csv)|*.csv",
                    FileName = "Results.csv"
                };
                if (saveFileDialog.ShowDialog() == true)
                    ResultsFileName = saveFileDialog.FileName;

                File.WriteAllText(ResultsFileName, "FileName;Type");
            }

            var strings = File.ReadAllLines(ResultsFileName).ToList();
            foreach (var res in Results)
            {
                // An existing line is found by a case-insensitive prefix match on the file name.
                var str = strings.FirstOrDefault(p => p.ToLower().StartsWith(res.Result.FileName.ToLower()));
                if (str == null)
                {
                    strings.Add(res.Result.FileName + ";" + res.Result.Type);
                }
                else
                {
                    // Only an empty type column is filled. "scan1.tif;" becomes
                    // "scan1.tif;Invoice", but "scan1.tif;Letter" is kept as it is.
                    if (string.IsNullOrWhiteSpace(str.Split(';')[1]))
                    {
                        strings[strings.IndexOf(str)] = res.Result.FileName + ";" + res.Result.Type;
                    }
                }
            }

            File.WriteAllLines(ResultsFileName, strings);
            // The results file now exists, so the check command's can-execute state is evaluated
            // again.
            ProcessResultsFileCommand.InvalidateCanExecute();
        }
        catch (Exception ex)
        {
            MessageHandler.SendPopupError("Error checking results file", ex.Message);
        }
    }

    #endregion
}
