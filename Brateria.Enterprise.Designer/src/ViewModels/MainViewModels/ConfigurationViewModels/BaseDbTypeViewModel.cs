/*
 * Backs a database-type panel in the designer: it holds the shared relational settings, the table
 * list, the connection test result and a busy flag that derived view models fill in. The selected
 * table is read from and written to the settings object, so the panel does not keep its own copy.
 * Derived classes must provide UpdateView and PreviewTable, and PreviewTableCommand calls
 * PreviewTable.
 */
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.Interfaces;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

public abstract class BaseDbTypeViewModel : ViewModelBase
{
    private IRelationalDataBaseSettings _dbSettings;
    private string _connectionTestResult;
    private readonly RelationalDbTypes _dbType;
    private bool _showTables;

    private RadObservableCollection<string> _tablesList;

    private DelegateCommand _previewTableCommand;

    private bool _isBusy;
    private string _busyContent;

    public BaseDbTypeViewModel(IRelationalDataBaseSettings dbSettings, RelationalDbTypes dbType, IRelationalDataBaseViewModel parent, bool showTables)
    {
        DbSettings = dbSettings;
        _dbType = dbType;
        Parent = parent;
        ShowTables = showTables;
    }
    protected IRelationalDataBaseViewModel Parent { get; set; }

    public IRelationalDataBaseSettings DbSettings
    {
        get => _dbSettings;
        set => _dbSettings = value;
    }

    public bool ShowTables
    {
        get => _showTables;
        set => _showTables = value;
    }

    /// <summary>
    /// Bound visibility is derived from ShowTables on each read. Because ShowTables raises no
    /// change notification, the visibility is picked up when the binding first reads it.
    /// </summary>
    public Visibility TablesVisibility
    {
        get
        {
            if (!ShowTables)
                return Visibility.Collapsed;
            return Visibility.Visible;
        }
    }
    public RelationalDbTypes DbType => _dbType;

    public string ConnectionTestResult
    {
        get => _connectionTestResult;
        set
        {
            _connectionTestResult = value;
            OnPropertyChanged(nameof(ConnectionTestResult));
        }
    }

    /// <summary>
    /// Writing a table also re-evaluates PreviewTableCommand, whose can-execute depends on this
    /// value.
    /// </summary>
    public string SelectedTable
    {
        get => DbSettings.Table;
        set
        {
            DbSettings.Table = value;
            OnPropertyChanged(nameof(SelectedTable));
            PreviewTableCommand.InvalidateCanExecute();
        }
    }
    /// <summary>
    /// Created on first read and seeded with the saved table, if one is set, so a saved selection
    /// can be shown before any connection test has filled the list.
    /// </summary>
    public RadObservableCollection<string> TablesList
    {
        get
        {
            if (_tablesList is null)
            {
                _tablesList = new RadObservableCollection<string>();
                if (!string.IsNullOrEmpty(DbSettings.Table))
                {
                    _tablesList.Add(DbSettings.Table);
                }
            }
            return _tablesList;
        }
    }

    /// <summary>
    /// Created once on first use. It is enabled only while SelectedTable holds non-whitespace text,
    /// so a blank or cleared selection disables preview.
    /// </summary>
    public DelegateCommand PreviewTableCommand
    {
        get
        {
            if (_previewTableCommand is null)
            {
                _previewTableCommand = new DelegateCommand(p => PreviewTable(), p => !string.IsNullOrWhiteSpace(SelectedTable));
            }

            return _previewTableCommand;
        }
    }

    /// <summary>
    /// The setter raises a change only when the value really changes, so setting false twice
    /// notifies once.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }
    }

    public string BusyContent
    {
        get => _busyContent;
        set
        {
            if (_busyContent != value)
            {
                _busyContent = value;
                OnPropertyChanged("BusyContent");
            }
        }
    }

    public abstract void UpdateView();
    public abstract void PreviewTable();
}
