/*
 * Common base for the Oracle connection-mode panels, which are TNS alias or direct data source.
 * Every instance receives the same connection string builder, settings and parent from the Oracle
 * view model, so an edit made through one mode is seen by the others. Subclasses supply the
 * display Name and write DataSource changes back to the settings.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.Interfaces;
using Oracle.ManagedDataAccess.Client;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

public abstract class DbTypeOracleConnBaseViewModel : ViewModelBase
{
    private readonly OracleConnectionTypes _type;
    private readonly IRelationalDataBaseSettings _dbSettings;
    private readonly OracleConnectionStringBuilder _builder;

    #region Constructor
    public DbTypeOracleConnBaseViewModel(IRelationalDataBaseSettings dbSettings, OracleConnectionTypes type,
        OracleConnectionStringBuilder builder, IRelationalDataBaseViewModel parent)
    {
        _type = type;
        _dbSettings = dbSettings;
        _builder = builder;
        Parent = parent;
    }
    #endregion
    #region Properties
    /// <summary>
    /// Identifies the connection mode. It is compared with DbSettings.OracleConnectionType to find
    /// the panel that is currently selected.
    /// </summary>
    public OracleConnectionTypes Type
    {
        get { return _type; }
    }
    /// <summary>
    /// This builder is shared with the owning Oracle view model and its other mode panels, not
    /// copied.
    /// </summary>
    public OracleConnectionStringBuilder Builder => _builder;

    public abstract string Name {get;}

    protected IRelationalDataBaseViewModel Parent { get; set; }

    public IRelationalDataBaseSettings DbSettings
    {
        get { return _dbSettings; }
    }
    #endregion
}
