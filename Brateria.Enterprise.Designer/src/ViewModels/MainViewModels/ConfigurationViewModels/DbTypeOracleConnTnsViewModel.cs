/*
 * Lets the user pick an Oracle data source from the aliases that TnsNamesReader finds in a
 * tnsnames.ora file, and shows which file path is being used. Choosing an alias writes it into the
 * shared builder as DataSource, saves the updated connection string in the settings and resets the
 * parent's validity, the same way as the direct data source panel.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.Interfaces;
using Oracle.ManagedDataAccess.Client;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

public class DbTypeOracleConnTnsViewModel : DbTypeOracleConnBaseViewModel
{
    public DbTypeOracleConnTnsViewModel(IRelationalDataBaseSettings dbSettings,
        OracleConnectionTypes type,
        OracleConnectionStringBuilder builder, IRelationalDataBaseViewModel parent)
        : base(dbSettings, type, builder, parent)
    {
    }

    public override string Name => "TNS";
    /// <summary>
    /// Reads the available databases from the given tnsnames.ora file.
    /// </summary>
    public List<string> DataSources
    {
        // The file is read again on every access, with no caching, so each binding refresh
        // reflects the file's current contents.
        get { return TnsNamesReader.ReadTextFile(); }
    }
    /// <summary>
    /// Gets and sets the selected database.
    /// </summary>
    public string SelectedDataSource
    {
        get { return Builder.DataSource; }
        set
        {
            // Selecting the alias that is already set does nothing, so the parent's validity is
            // kept.
            if (!Builder.DataSource.Equals(value))
            {
                Builder.DataSource = value;
                OnPropertyChanged("SelectedDataSource");
                DbSettings.ConnectionString = Builder.ConnectionString;
                Parent.IsDatabaseValid = false;
            }

        }
    }

    public string TnsNamesInUse
    {
        get
        {
            return TnsNamesReader.GetTNSNAMESORAFilePath();
        }
        // Any assigned value is discarded, so the property always shows the path returned by
        // TnsNamesReader.
        set {}
    }
}
