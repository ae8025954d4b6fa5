/*
 * Lets the user type an Oracle data source directly. Each change goes into the shared builder,
 * then into the saved connection string, and the parent is marked as needing a new connection
 * test.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.Interfaces;
using Oracle.ManagedDataAccess.Client;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

public class DbTypeOracleConnDataSourceViewModel : DbTypeOracleConnBaseViewModel
{
    public DbTypeOracleConnDataSourceViewModel(IRelationalDataBaseSettings dbSettings,
        OracleConnectionTypes type,
        OracleConnectionStringBuilder builder, IRelationalDataBaseViewModel parent)
        : base(dbSettings, type, builder, parent)
    {
    }

    public override string Name => "Data Source";

    public string OracleDataSource
    {
        get { return Builder.DataSource; }
        set
        {
            // The Equals guard skips the write and the invalidation when the same text is entered
            // again.
            if (!Builder.DataSource.Equals(value))
            {
                Builder.DataSource = value;
                OnPropertyChanged("OracleDataSource");
                DbSettings.ConnectionString = Builder.ConnectionString;
                // Any earlier successful test no longer describes the new connection string, so
                // validity is reset.
                Parent.IsDatabaseValid = false;
            }
        }
    }
}
