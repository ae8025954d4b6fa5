/*
 * Holds small view models for the test suite dialogs: a selectable workflow step, a tree item that
 * edits one test suite field definition, and a progress view that collects text lines. The field
 * item keeps no copies of its flags or fixed value; it reads and writes them straight through to
 * the wrapped definition.
 */
using Brateria.Enterprise.Common.UI.Gui;


namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.TestSuiteDialogViewModels
{
  public class WorkflowStep : Telerik.Windows.Controls.ViewModelBase
  {
    bool _isExcluded;
    public Guid ActivityId { get; set; }
    public bool IsExcluded
    {
      get { return _isExcluded; }
      set
      {
        // Setting the same value again raises no change notification.
        if (_isExcluded == value) return;
        _isExcluded = value;
        OnPropertyChanged("IsExcluded");
      }
    }
    public string ActivityName { get; set; }
    public string ProfileName { get; set; }
    public string ActivityType { get; set; }
  }

  public class TestSuiteFieldViewModel : TreeViewItemViewModel
  {
    public TestSuiteFieldViewModel(Enterprise.TestSuite.TestSuiteFieldDefinition field, string activityName, string fieldType) : base(null, false)
    {
      Field = field;
      ActivityName = activityName;
      FieldType = fieldType;
    }
    public Brateria.Enterprise.TestSuite.TestSuiteFieldDefinition Field { get; set; }
    public override string Name => Field.Name;
    public string ActivityName { get; set; }
    public string FieldType { get; }
    public bool IsShowErrorDesc
    {
      get => Field.IsShowErrorDescription;
      set
      {
        // Each setter writes through to Field and notifies only on a real change, so edits land
        // directly in the wrapped definition object.
        if (Field.IsShowErrorDescription == value)
        {
          return;
        }

        Field.IsShowErrorDescription = value;
        OnPropertyChanged("IsShowErrorDesc");
      }
    }

    public bool IsVisible
    {
      get => Field.IsVisible;
      set
      {
        if (Field.IsVisible == value)
        {
          return;
        }

        Field.IsVisible = value;
        OnPropertyChanged("IsVisible");
      }
    }

    public string FixedValue
    {
      get => Field.FixedValue;
      set
      {
        if (Field.FixedValue == value)
        {
          return;
        }

        Field.FixedValue = value;
        OnPropertyChanged("FixedValue");
      }
    }
  }

  public class TestSuiteProgressDialogViewModel : Telerik.Windows.Controls.ViewModelBase
  {
    Telerik.Windows.Data.RadObservableCollection<string> _textLines;
    public event Brateria.Enterprise.Designer.ViewModels.MainViewModels.TextLinesFilledHandler TextLinesFilled;

    public Telerik.Windows.Data.RadObservableCollection<string> TextLines
    {
      get
      {
        _textLines ??= new Telerik.Windows.Data.RadObservableCollection<string>();
        return _textLines;
      }
    }

    public string TextLog
    {
      // Joins the collected lines with the platform newline into one text block.
      get => string.Join(Environment.NewLine, _textLines);
      set { }
    }

    /// <summary>
    /// Points at the last line so a bound list can follow new output; it is -1 while no lines
    /// exist.
    /// </summary>
    public long TextLinesSelectedIndex => TextLines.Count - 1;

    protected internal void OnTextLinesFilled()
    {
      // Subscribers receive null for both sender and arguments.
      TextLinesFilled?.Invoke(null, null);
    }
  }
}
