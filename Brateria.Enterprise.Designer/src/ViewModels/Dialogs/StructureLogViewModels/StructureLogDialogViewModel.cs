/*
 * Drives a dialog that replays saved structure logs step by step. The constructor lists log files
 * from LogFolder. Choosing one through SelectedLog loads it into ActiveLog, rebuilds Steps from
 * the items' activity names and jumps to step 0. Setting ActiveStepIndex redraws the diagram on
 * Dialog, refills the batch extraction results and the process summary, and keeps ActiveStep and
 * the step commands in sync. Steps and ActiveLog.Items share indexes, which the index setter
 * relies on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.StructureLogViewModels
{
  public class StructureLogDialogViewModel : ViewModelBase
  {
    RadObservableCollection<Common.Interfaces.IExtractionResult> _extractionResultsBatch;
    RadObservableCollection<Common.Interfaces.IExtractionResult> _extractionResultsDocument;
    DelegateCommand _stepDownCommand;
    DelegateCommand _stepUpCommand;
    StructureLog _activeLog;
    string _processString;
    string _activeStep;
    int _activeStepIndex;
    WorkflowDocument _selectedDocument;
    string _selectedLog;
    RadObservableCollection<string> _logs;
    RadObservableCollection<string> _steps;

    public StructureLogDialogViewModel(string logFolder)
    {
      LogFolder = logFolder;

      // A blank or missing folder leaves Logs empty. .obl entries are listed without their
      // extension while .wfd entries keep it, which is how LoadLog later tells the two formats
      // apart.
      if (!string.IsNullOrWhiteSpace(LogFolder) && Directory.Exists(LogFolder))
      {
        DirectoryInfo info = new(LogFolder);

        foreach (FileInfo file in info.GetFiles("*.obl"))
        {
          Logs.Add(file.Name.Replace(".obl", ""));
        }
        foreach (FileInfo file in info.GetFiles("*.wfd"))
        {
          Logs.Add(file.Name);
        }
      }
    }

    public StructureLog ActiveLog
    {
      get => _activeLog;
      set
      {
        _activeLog = value;
        // Both command predicates read ActiveLog, so their enabled state is re-evaluated whenever
        // it changes.
        StepUpCommand.InvalidateCanExecute();
        StepDownCommand.InvalidateCanExecute();
      }
    }

    public string LogFolder { get; set; }
    public StructureLogDialog Dialog { get; set; }

    public string ProcessString
    {
      get => _processString;
      set
      {
        _processString = value;
        OnPropertyChanged("ProcessString");
      }
    }

    public RadObservableCollection<Common.Interfaces.IExtractionResult> ExtractionResultsBatch
    {
      get
      {
        _extractionResultsBatch ??= [];
        return _extractionResultsBatch;
      }
    }

    public RadObservableCollection<Common.Interfaces.IExtractionResult> ExtractionResultsDocument
    {
      get
      {
        _extractionResultsDocument ??= [];
        return _extractionResultsDocument;
      }
    }

    public string ActiveStep
    {
      get => _activeStep;
      set
      {
        _activeStep = value;
        OnPropertyChanged("ActiveStep");
        StepUpCommand.InvalidateCanExecute();
        StepDownCommand.InvalidateCanExecute();
      }
    }

    public int ActiveStepIndex
    {
      get => _activeStepIndex;
      set
      {
        _activeStepIndex = value;
        // Needs Dialog, ActiveLog and an item at value to exist; an out-of-range index throws here
        // after only the field has changed.
        Dialog.GenerateRadDiagram(ActiveLog.Items[value].Documents);
        ExtractionResultsBatch.Clear();

        // Batch results are shown sorted by extraction field name; an item without extraction
        // results leaves the list empty.
        if (ActiveLog.Items[value].ExtractionResults != null)
        {
          ExtractionResultsBatch.AddRange(ActiveLog.Items[value].ExtractionResults?.Results.OrderBy(p => p.ExtractionField.Name));
        }
        // For example, index 2 of an item named Import with profile Test gives Index:  2 -
        // ActivityName: Import - ProfileName: Test.
        ProcessString = $"Index:  {value} - ActivityName: {ActiveLog.Items[value].ActivityName} - ProfileName: {ActiveLog.Items[value].ProfileName}";

        OnPropertyChanged("ActiveStepIndex");
        StepUpCommand.InvalidateCanExecute();
        StepDownCommand.InvalidateCanExecute();
        // Steps was filled from ActiveLog.Items in the same order, so the same index picks the
        // matching activity name.
        ActiveStep = Steps[value];
      }
    }

    public WorkflowDocument SelectedDocument
    {
      get => _selectedDocument;
      set
      {
        _selectedDocument = value;
        // The document list is replaced by the selected document's results sorted by field name;
        // null just empties it.
        _extractionResultsDocument.Clear();

        if (value != null)
        {
          _extractionResultsDocument.AddRange(SelectedDocument.ExtractionResults.Results.OrderBy(p => p.ExtractionField.Name));
        }
      }
    }

    public DelegateCommand StepDownCommand
    {
      get
      {
        // Enabled only while a later step exists: with three items, index 2 disables it.
        _stepDownCommand ??= new DelegateCommand(p => StepDown(), p => ActiveLog != null && ActiveStepIndex < (ActiveLog.Items.Count - 1));
        return _stepDownCommand;
      }
    }
    public DelegateCommand StepUpCommand
    {
      get
      {
        // Enabled once past the first step, so index 0 disables it.
        _stepUpCommand ??= new DelegateCommand(p => StepUp(), p => ActiveLog != null && ActiveStepIndex > 0);
        return _stepUpCommand;
      }
    }

    public string SelectedLog
    {
      get => _selectedLog;
      set
      {
        _selectedLog = value;
        OnPropertyChanged("SelectedLog");
        // Loading must finish before the index is set, because the index setter reads the new
        // ActiveLog and Steps; a log with no items makes step 0 throw.
        LoadLog(value);
        ActiveStepIndex = 0;
      }
    }

    public RadObservableCollection<string> Logs
    {
      get
      {
        _logs ??= [];
        return _logs;
      }
    }

    public RadObservableCollection<string> Steps
    {
      get
      {
        _steps ??= [];
        return _steps;
      }
    }

    void LoadLog(string logName)
    {
      // A .wfd name is opened as a single workflow document wrapped in a one-item log labelled
      // Import with profile Test, so it can be stepped like any other log.
      if (logName.EndsWith(".wfd", StringComparison.OrdinalIgnoreCase))
      {
        string fileName = Path.Combine(LogFolder, logName);
        WorkflowDocument workflowDocument = Crypto.DeserializeWorkflowDocument(fileName);
        ActiveLog = new StructureLog();
        ActiveLog.Items.Add(new StructureLogItem
        {
          ActivityName = "Import",
          ActivityType = ActivityTypes.Extraction,
          Documents = new List<WorkflowDocument>(1)
            {
              workflowDocument,
            },
          ProfileName = "Test"
        });
      }
      else
      {
        // Other names came from .obl files with the extension stripped, so it is added back, e.g.
        // run1 reads run1.obl inside LogFolder.
        string fileName = Path.Combine(LogFolder, logName) + ".obl";
        using StreamReader reader = new(fileName);
        using JsonTextReader jsonTextReader = new(reader);
        // TypeNameHandling.Auto lets the JSON carry concrete type names where a member's runtime
        // type differs from its declared type.
        JsonSerializer serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
        ActiveLog = serializer.Deserialize<StructureLog>(jsonTextReader);
      }
      Steps.Clear();
      ActiveLog.Items.ForEach(p => Steps.Add(p.ActivityName));
    }

    void StepUp()
    {
      // The guards repeat the command predicates, so a direct call cannot move outside 0 to
      // Items.Count - 1.
      if (ActiveStepIndex > 0)
      {
        ActiveStepIndex--;
      }
    }

    void StepDown()
    {
      if (ActiveStepIndex < (ActiveLog.Items.Count - 1))
      {
        ActiveStepIndex++;
      }
    }
  }
}
