/*
 * Tests file-import rule patterns by mapping the generic test slots to a full file name, a full
 * folder name and a semicolon-separated list of files. From these it builds an ImportInfo of type
 * File, with one child document per file, and checks the selected pattern node against it on a
 * worker thread. The tree holds a single root node that wraps RulePattern and is created on first
 * read. The outcome, whether a match, a mismatch or an exception, lands in TestResult, which is
 * announced once after the test ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;

public sealed class FileRulePatternsViewModel : BaseRulePatternsViewModel
{
    private RadObservableCollection<PatternTreeViewModel<RulePatternTypes, RulePattern>> _patternTreeViewItems;

    public RadObservableCollection<PatternTreeViewModel<RulePatternTypes, RulePattern>> PatternTreeViewItems
    {
        get
        {
            // Created lazily. If the collection is empty, a root node wrapping the whole
            // RulePattern is added, so reading the property always yields at least one item.
            _patternTreeViewItems ??= new RadObservableCollection<PatternTreeViewModel<RulePatternTypes, RulePattern>>();

            if (_patternTreeViewItems.Count == 0)
                _patternTreeViewItems.Add(new PatternTreeViewModel<RulePatternTypes, RulePattern>(this, RulePattern, true));

            return _patternTreeViewItems;
        }
    }

    public string TestFullFileName
    {
        get => TestField1Value;
        set => TestField1Value = value;
    }

    /// <summary>
    /// Maps to slot 2, which the constructor leaves unlabelled, so this field is collapsed in the
    /// view.
    /// </summary>
    public string TestFileName
    {
        get => TestField2Value;
        set => TestField2Value = value;
    }

    public string TestFullFolderName
    {
        get => TestField3Value;
        set => TestField3Value = value;
    }

    public string TestFilesInFolder
    {
        get => TestField4Value;
        set => TestField4Value = value;
    }

    /// <summary>
    /// async void because it is started by the command. All exceptions are caught inside so none
    /// escape to the caller.
    /// </summary>
    protected override async void TestPattern()
    {
        // With no node selected, it returns without touching TestResult or sending messages.
        if (SelectedPattern == null)
            return;

        var cts = new CancellationTokenSource();

        try
        {
            var info = new ImportInfo(ImportObjectTypes.File)
            {
               FileNameFull = TestFullFileName,
               FolderNameFull =TestFullFolderName
            };

            // The full file name becomes one child document, with the same string passed for both
            // constructor arguments.
            if(!string.IsNullOrEmpty(TestFullFileName))
                info.Children.Add(new WorkflowDocument(TestFullFileName, TestFullFileName));

            if (!string.IsNullOrEmpty(TestFilesInFolder))
            {
                // Empty pieces are kept, so "a.pdf;;b.pdf" yields three children, one of them with
                // an empty name.
                var filesInFolder = TestFilesInFolder.Split(';');
                foreach (var file in filesInFolder)
                    info.Children.Add(new WorkflowDocument(file, file));
            }

            // Progress<T> posts reports to the synchronization context current at creation, so
            // SendMessage runs on the thread that started the test.
            var progress = new Progress<ProgressMessage>(SendMessage);
    
            var processStart = DateTime.Now;
        
            // IsMatch runs on a thread-pool thread so the caller's thread is not blocked. The
            // token only affects Task.Run before the work starts.
            await Task.Run(() =>
                {
                    TestResult = SelectedPattern.Pattern.IsMatch(info, false, progress, cts.Token, Global.LoadedConfigId, null, false)
                        ? Properties.Resources.Message_RuleSettings_PatternMatched
                        : Properties.Resources.Message_Error_Rule_Settings_PatternMatched;
                },
                cts.Token);
        
            var processEnd = DateTime.Now;

            // The cast truncates, so a 2.9-second run is reported as "2 seconds".
            MessageHandler.SendMessage.Invoke($"Pattern test completed. Process time: {(int)(processEnd - processStart).TotalSeconds} seconds");
        }
        catch (OperationCanceledException)
        {
            MessageHandler.SendMessage.Invoke("Task cancelled");
        }
        catch (Exception exp)
        {
            // On an error, TestResult holds the exception text and a popup shows the same message.
            TestResult = "Error: " + exp.Message;
            MessageHandler.SendPopupError.Invoke(Properties.Resources.Message_PatternTesting_Title, exp.Message);
        }
        finally
        {
            cts.Dispose();
        }

        // Reached on every path except the early return, so the view refreshes the result exactly
        // once per run.
        OnPropertyChanged(nameof(TestResult));
    }

    public FileRulePatternsViewModel(RulePattern pattern, RuleSettingsViewModel parent) : base(pattern, parent)
    {
        // Slots 2 and 5 stay unlabelled, so only three inputs are shown.
        TestField1Label = Properties.Resources.Message_RuleSettings_FullFileName;
        TestField3Label = Properties.Resources.Message_RuleSettings_FullFolderName;
        TestField4Label = Properties.Resources.Message_RuleSettings_FilesInFolder;
    }
}
