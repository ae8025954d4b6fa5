/*
 * View model for a mail header locator. It exposes the MailHeaderLocator's options as bindable
 * properties, offers an OCR settings selector and lists the format locators that can be chosen as
 * table start and end. Each setter writes straight to the locator and raises a change only when
 * the value differs. ProcessTestFile runs the locator on TestFileName. It loads OCR results, wraps
 * the file in a WorkflowDocument, validates and executes the locator and closes the progress
 * window. It then stores the OCR results, copies the locator's results into Results and reports
 * the elapsed time. Failures close the progress window and are reported instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Data;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class MailHeaderLocatorViewModel : BaseLocatorViewModel
{
    private RadObservableCollection<MailHeaderLocatorResult> _results;
    private ProfileStringSelectViewModel _recognitionSettingsVm;

    public MailHeaderLocatorViewModel(BaseLocator locator) : base(locator)
    {
        // The locator must be a non-null FormatLocator, because the direct cast throws for any
        // other type.
        RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings", ProfilesCollection.OcrSettingsProfiles,
            ((FormatLocator)Settings).OcrSettings,
            typeof(OcrSettingsViewModel), Locator, this);
    }


    /// <summary>
    /// Re-cast from the base Locator on every read, so it is null when Locator is not a
    /// MailHeaderLocator.
    /// </summary>
    public MailHeaderLocator Settings => Locator as MailHeaderLocator;

    public LocatorOcrTypes LocatorOcrType
    {
        get => Settings.LocatorOcrType;
        set
        {
            if (Settings.LocatorOcrType == value) return;
            Settings.LocatorOcrType = value;
            OnPropertyChanged();
        }
    }

    public bool ShowBlocksOnly
    {
        get => Settings.ShowBlocksOnly;
        set
        {
            if (Settings.ShowBlocksOnly == value) return;
            Settings.ShowBlocksOnly = value;
            OnPropertyChanged();
        }
    }

    public bool IgnoreAddressNoDot
    {
        get => Settings.IgnoreAddressNoDot;
        set
        {
            if (Settings.IgnoreAddressNoDot == value) return;
            Settings.IgnoreAddressNoDot = value;
            OnPropertyChanged();
        }
    }

    public bool IgnoreOnBehalfOf
    {
        get => Settings.IgnoreOnBehalfOf;
        set
        {
            if (Settings.IgnoreOnBehalfOf == value) return;
            Settings.IgnoreOnBehalfOf = value;
            OnPropertyChanged();
        }
    }

    public bool IgnoreParenthesis
    {
        get => Settings.IgnoreParenthesis;
        set
        {
            if (Settings.IgnoreParenthesis == value) return;
            Settings.IgnoreParenthesis = value;
            OnPropertyChanged();
        }
    }

    public bool IgnoreNameAllCaps
    {
        get => Settings.IgnoreNameAllCaps;
        set
        {
            if (Settings.IgnoreNameAllCaps == value) return;
            Settings.IgnoreNameAllCaps = value;
            OnPropertyChanged();
        }
    }

    public bool MergeNameParts
    {
        get => Settings.MergeNameParts;
        set
        {
            if (Settings.MergeNameParts == value) return;
            Settings.MergeNameParts = value;
            OnPropertyChanged();
        }
    }

    public bool MergeMidParts
    {
        get => Settings.MergeMidParts;
        set
        {
            if (Settings.MergeMidParts == value) return;
            Settings.MergeMidParts = value;
            OnPropertyChanged();
        }
    }

    public bool PartialAddressOnly
    {
        get => Settings.PartialAddressOnly;
        set
        {
            if (Settings.PartialAddressOnly == value) return;
            Settings.PartialAddressOnly = value;
            OnPropertyChanged();
        }
    }

    public int MaxHeaderHeight
    {
        get => Settings.MaxHeaderHeight;
        set
        {
            if (Settings.MaxHeaderHeight == value) return;
            Settings.MaxHeaderHeight = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Created empty on first read and reused after that, so bindings keep the same instance while
    /// ProcessTestFile clears and refills it.
    /// </summary>
    public RadObservableCollection<MailHeaderLocatorResult> Results => _results ??= [];

    /// <summary>
    /// Always Visible.
    /// </summary>
    public Visibility PerformOcrVisibility => Visibility.Visible;

    public ProfileStringSelectViewModel RecognitionSettingsVm
    {
        get => _recognitionSettingsVm;
        set
        {
            if (ReferenceEquals(_recognitionSettingsVm, value)) return;
            _recognitionSettingsVm = value;
            OnPropertyChanged();
        }
    }

    public ILocator SelectedLocatorTableStart
    {
        get => Settings.LocatorTableStart;
        set
        {
            // The comparison on ILocator operands is reference equality, so only assigning a
            // different locator instance raises a change.
            if (Settings.LocatorTableStart == value) return;
            Settings.LocatorTableStart = value;
            OnPropertyChanged();
        }
    }

    public ILocator SelectedLocatorTableEnd
    {
        get => Settings.LocatorTableEnd;
        set
        {
            if (Settings.LocatorTableEnd == value) return;
            Settings.LocatorTableEnd = value;
            OnPropertyChanged();
        }
    }
    
    /// <summary>
    /// Builds a new list, sorted by Name from LocatorsCollection.FormatLocators, on every read.
    /// </summary>
    public List<BaseLocator> LocatorsList => LocatorsCollection.FormatLocators.OrderBy(p => p.Name).ToList();

    protected override void Dispose(bool disposing)
    {
        // The base dispose runs only on the disposing path. A call with false does nothing here.
        if (disposing)
            base.Dispose(true);
    }

    /// <summary>
    /// Holds the document from the last successful test run. It is set only after Execute has
    /// completed.
    /// </summary>
    public WorkflowDocument TestDocument { get; set; }

    /// <summary>
    /// Declared async void, so callers cannot await it. Every exception is handled in the catch
    /// blocks below.
    /// </summary>
    protected override async void ProcessTestFile()
    {
        using CancellationTokenSource cancelSource = new();
        
        try
        {
            IProgress<ProgressMessage> progress = new ConsoleProgress<ProgressMessage>(data => { SendMessage(data); });
            
            // Loads the OCR results for the test file, passing UseExistingRecogFiles to the
            // handler.
            List<OcrResult> recognitionResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

            
            System.Diagnostics.Stopwatch stopWatch = new();
            WorkflowDocument doc = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
            // Assumes the new document has at least one media entry, which receives the loaded OCR
            // results.
            doc.Media[0].OcrResults = recognitionResults;

            // The timing covers validation, execution and closing the progress window, because the
            // watch stops only after the window is closed.
            stopWatch.Start();

            // Initialize progress window
            InitializeProgressWindow(true, "Executing locator ...");
            

            // Validate the locator -> throws exception if any error is found
            var validate = Settings.Validate();
            // All validation errors are joined with newlines into one exception. The general catch
            // below shows it in a popup, and Execute is never reached.
            if (validate.Any())
                throw new Exception(string.Join(Environment.NewLine, validate.Select(p => p.ErrString)));

                        
            // This is a plain synchronous call on a one-document list with document index 0, so
            // the locator's Results are filled before the next line runs.
            Settings.Execute(null, [doc], 0, progress, cancelSource.Token, fileCriteria: ".*");
            
            
            // The window is closed through its own dispatcher.
            await progWindow.Dispatcher.InvokeAsync(progWindow.Close);
            stopWatch.Stop();

            OcrResultHandler.StoreOcrResults(doc);
            
            // Previous results are cleared only after a successful run. A run that fails leaves
            // the old rows in place.
            Results.Clear();

            TestDocument = doc;
            
            // Each result must be a MailHeaderLocatorResult. A result of another type throws here
            // and is reported by the general catch.
            Settings.Results.ForEach(p => Results.Add((MailHeaderLocatorResult)p));
            // The elapsed milliseconds are divided by 1000f to give seconds, so 2500 ms is shown
            // as 2.5.
            MessageHandler.SendPopupMessage(Properties.Resources.Message_TestCompleted_Title, string.Format(Properties.Resources.Message_TestCompleted, stopWatch.ElapsedMilliseconds / 1000f));
        }
        catch (AggregateException e)
        {
            // Execution may wrap failures in an AggregateException. If any inner exception is a
            // cancellation, only a plain message is sent. Otherwise the first inner exception's
            // message is shown.
            await progWindow.Dispatcher.InvokeAsync(progWindow.Close);

            // The following will be thrown when TaskCanceled
            if (e.InnerExceptions.Any(p => p is OperationCanceledException))
            {
                MessageHandler.SendMessage("Task cancelled");
            }
            else
            {
                MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, e.InnerException.Message);
            }
        }
        catch (OperationCanceledException)
        {
            // Handles a cancellation thrown directly rather than wrapped, and reports it the same
            // way as a wrapped one.
            await progWindow.Dispatcher.InvokeAsync(progWindow.Close);
            MessageHandler.SendMessage("Task cancelled");
        }
        catch (Exception e)
        {
            // Catches validation failures and any other error. The progress window is closed
            // before the error popup is shown.
            await progWindow.Dispatcher.InvokeAsync(progWindow.Close);
            MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, e.Message);
        }
        finally
        {
            cancelSource?.Dispose();
        }
    }
}
