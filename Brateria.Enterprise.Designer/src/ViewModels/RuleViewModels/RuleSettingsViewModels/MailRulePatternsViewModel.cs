/*
 * Tests mail rule patterns by mapping the five generic test slots to sender, recipient, body,
 * subject and attachments. It fills an ImportInfo with those values and adds one child document
 * per attachment name, then evaluates the selected pattern node against it on a worker thread, in
 * the same way as the file editor. The tree root is created lazily around RulePattern. The match
 * text or the error text lands in TestResult, which is announced once the run ends.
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

public sealed class MailRulePatternsViewModel : BaseRulePatternsViewModel
{
    private RadObservableCollection<PatternTreeViewModel<RulePatternTypes, RulePattern>> _patternTreeViewItems;

    public RadObservableCollection<PatternTreeViewModel<RulePatternTypes, RulePattern>> PatternTreeViewItems
    {
        get
        {
            // Created lazily; an empty collection gets one root node wrapping the whole
            // RulePattern before it is returned.
            _patternTreeViewItems ??= new RadObservableCollection<PatternTreeViewModel<RulePatternTypes, RulePattern>>();

            if (_patternTreeViewItems.Count == 0)
                _patternTreeViewItems.Add(new PatternTreeViewModel<RulePatternTypes, RulePattern>(this, RulePattern, true));

            return _patternTreeViewItems;
        }
    }

    /// <summary>
    /// All five slots are used and all five are labelled in the constructor, so every field is
    /// visible.
    /// </summary>
    public string TestFrom
    {
        get => TestField1Value;
        set => TestField1Value = value;
    }

    public string TestTo
    {
        get => TestField2Value;
        set => TestField2Value = value;
    }

    public string TestBody
    {
        get => TestField3Value;
        set => TestField3Value = value;
    }

    public string TestSubject
    {
        get => TestField4Value;
        set => TestField4Value = value;
    }

    public string TestAttachments
    {
        get => TestField5Value;
        set => TestField5Value = value;
    }

    protected override async void TestPattern()
    {
        if (SelectedPattern == null)
            return;

        var cts = new CancellationTokenSource();

        try
        {
            // Constructed as File, but ObjectType is replaced before matching.
            var info = new ImportInfo(ImportObjectTypes.File);

            // Whitespace-only input such as "   " adds no attachments.
            if (!string.IsNullOrWhiteSpace(TestAttachments))
            {
                // Empty pieces are dropped, so "a.pdf;;b.pdf" gives two children. Whitespace is
                // not trimmed, so " ;" still gives one child named " ".
                var attachments = TestAttachments.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var file in attachments)
                    info.Children.Add(new WorkflowDocument(file, file, MailAttachmentTypes.Regular));
            }

            // The same text fills both Body and BodyHtml, so the pattern sees it whichever of the
            // two it reads.
            info.Body = TestBody;
            info.BodyHtml = TestBody;
            info.From = TestFrom;
            info.Subject = TestSubject;
            info.To = TestTo;
            // Overrides the type given in the constructor, so IsMatch receives an Ews object.
            info.ObjectType = ImportObjectTypes.Ews;

            var progress = new Progress<ProgressMessage>(SendMessage);
    
            var processStart = DateTime.Now;
        
            // IsMatch runs on a thread-pool thread; the token only affects Task.Run before the
            // work starts.
            await Task.Run(() =>
                {
                    TestResult = SelectedPattern.Pattern.IsMatch(info, false, progress, cts.Token, Global.LoadedConfigId, null, false)
                        ? Properties.Resources.Message_RuleSettings_PatternMatched
                        : Properties.Resources.Message_Error_Rule_Settings_PatternMatched;
                },
                cts.Token);
        
            var processEnd = DateTime.Now;

            // The cast truncates, so a 2.9-second run reports "2 seconds".
            MessageHandler.SendMessage.Invoke($"Pattern test completed. Process time: {(int)(processEnd - processStart).TotalSeconds} seconds");
        }
        catch (OperationCanceledException)
        {
            MessageHandler.SendMessage.Invoke("Task cancelled");
        }
        catch (Exception exp)
        {
            // On an error, TestResult holds the exception text and a popup repeats the message.
            TestResult = "Error: " + exp.Message;
            MessageHandler.SendPopupError.Invoke(Properties.Resources.Message_PatternTesting_Title, exp.Message);
        }
        finally
        {
            cts.Dispose();
        }

        // Reached on every path except the early return, so the view refreshes the result once per
        // run.
        OnPropertyChanged(nameof(TestResult));
    }

    public MailRulePatternsViewModel(RulePattern pattern, RuleSettingsViewModel parent) : base(pattern, parent)
    {
        // All five labels are non-empty, so all five input fields show.
        TestField1Label = Properties.Resources.Message_RuleSettings_From;
        TestField2Label = Properties.Resources.Message_RuleSettings_To;
        TestField3Label = Properties.Resources.Message_RuleSettings_Body;
        TestField4Label = Properties.Resources.Message_RuleSettings_Subject;
        TestField5Label = Properties.Resources.Message_RuleSettings_Attachments;
    }
}
