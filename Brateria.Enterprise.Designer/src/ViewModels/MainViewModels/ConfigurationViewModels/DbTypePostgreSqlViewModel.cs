/*
 * Edits PostgreSQL connection settings through an NpgsqlConnectionStringBuilder. Each field edit
 * goes through Changed, which saves the rebuilt connection string, resets the parent's validity
 * and notifies the view. TestAsync opens a connection with short timeouts on a copy of the builder
 * and, when tables are shown, lists the user tables as schema.table names. UpdateView reloads the
 * builder from the settings whenever they hold a PostgreSQL connection string.
 */
using System.Threading.Tasks;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.Interfaces;
using Brateria.Enterprise.Designer.Properties;
using Npgsql;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

public sealed class DbTypePostgreSqlViewModel : BaseDbTypeViewModel
{
    #region Fields
    private readonly NpgsqlConnectionStringBuilder _builder;
    private DelegateCommand _test;
    #endregion

    #region Construction
    public DbTypePostgreSqlViewModel(IRelationalDataBaseSettings settings, IRelationalDataBaseViewModel parent, bool showTables):base(settings, RelationalDbTypes.PostgreSql, parent, showTables)
    {
        // When the settings belong to another database type, the builder starts at localhost on
        // port 5432, PostgreSQL's default port, instead of parsing a foreign connection string.
        _builder = settings.DbType == RelationalDbTypes.PostgreSql
            ? new NpgsqlConnectionStringBuilder(settings.ConnectionString)
            : new NpgsqlConnectionStringBuilder {Host = "localhost", Port = 5432};
    }
    #endregion

    #region Properties
    public string Name => "PostgreSQL";
    public string Host { get => _builder.Host; set { _builder.Host = value; Changed(nameof(Host)); } }
    public int Port { get => _builder.Port; set { _builder.Port = value; Changed(nameof(Port)); } }
    public string DatabaseName { get => _builder.Database; set { _builder.Database = value; Changed(nameof(DatabaseName)); } }
    public string UserId { get => _builder.Username; set { _builder.Username = value; Changed(nameof(UserId)); } }
    public string Password { set { _builder.Password = value; Changed(nameof(Password)); } }
    public SslMode SslMode { get => _builder.SslMode; set { _builder.SslMode = value; Changed(nameof(SslMode)); } }
    /// <summary>
    /// Supplies every SslMode value as the item source for the SSL selector.
    /// </summary>
    public System.Array SslModes => System.Enum.GetValues(typeof(SslMode));

    /// <summary>
    /// Used by every field setter, so any edit makes an earlier successful test no longer count
    /// until the connection is tested again.
    /// </summary>
    private void Changed(string name)
    {
        DbSettings.ConnectionString = _builder.ConnectionString;
        Parent?.IsDatabaseValid = false;
        OnPropertyChanged(name);
    }
    #endregion
    #region Commands
    /// <summary>
    /// Created once. It can run only while IsBusy is false, and TestAsync re-evaluates this check
    /// before and after its work, so repeated clicks cannot start overlapping tests.
    /// </summary>
    public DelegateCommand TestConnectionCommand => _test ??= new DelegateCommand(async _ => await TestAsync(), _ => !IsBusy);

    async Task TestAsync()
    {
        IsBusy = true;
        _test?.InvalidateCanExecute();
        try
        {
            // A separate builder adds a 5-second connect timeout and a 10-second command timeout,
            // in Npgsql's seconds. _builder and the saved connection string do not get these
            // values.
            var b = new NpgsqlConnectionStringBuilder(_builder.ConnectionString)
            {
                Timeout = 5,
                CommandTimeout = 10
            };

            await using var connection = new NpgsqlConnection(b.ConnectionString);
            await connection.OpenAsync();

            var tables = new System.Collections.Generic.List<string>();
            if (ShowTables)
            {
                // System schemas are excluded and each name is returned as schema.table, for
                // example public.orders, sorted by schema and then by table.
                await using var command = new NpgsqlCommand("SELECT table_schema || '.' || table_name FROM information_schema.tables WHERE table_schema NOT IN ('pg_catalog','information_schema') ORDER BY table_schema,table_name", connection);
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync()) tables.Add(reader.GetString(0));
            }

            // The list is replaced only after the connection and query succeed. On failure the
            // catch runs first, so the previous list stays in place.
            TablesList.Clear();
            foreach (var t in tables) TablesList.Add(t);
            ConnectionTestResult = Resources.Message_Connection_Successfull;
            Parent?.IsDatabaseValid = true;
        }
        catch (System.Exception ex)
        {
            ConnectionTestResult = Resources.Message_Connection_Failed + ": " + ex.Message;
            Parent?.IsDatabaseValid = false;
        }
        finally
        {
            IsBusy = false;
            _test?.InvalidateCanExecute();
        }
    }
    #endregion

    /// <summary>
    /// The preview is handled by the parent's data grid refresh.
    /// </summary>
    public override void PreviewTable() => Parent.UpdateDataGrid();

    public override void UpdateView()
    {
        // Settings of another database type are ignored, so the defaults from the constructor
        // remain.
        if (DbSettings.DbType != RelationalDbTypes.PostgreSql) return;
        _builder.ConnectionString = DbSettings.ConnectionString;
        // The password is write-only, so it has no getter to refresh and is left out of the
        // re-notified names.
        foreach (var p in new[] { nameof(Host), nameof(Port), nameof(DatabaseName), nameof(UserId), nameof(SslMode) }) OnPropertyChanged(p);
    }
}
