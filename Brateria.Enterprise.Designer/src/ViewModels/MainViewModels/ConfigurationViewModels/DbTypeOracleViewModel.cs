/*
 * Edits Oracle connection settings: an OracleConnectionStringBuilder is loaded from the saved
 * settings and shared with the TNS and data source mode panels. Each credential or mode edit is
 * written back to DbSettings.ConnectionString. TestConnection opens a connection on a background
 * task and, when tables are shown, collects table and view names for the schema. Results, status
 * text, parent validity and the busy flag are then applied on the UI thread through the
 * dispatcher. Table preview is delegated to the parent's data grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Interfaces;
using Brateria.Enterprise.Designer.Properties;
using Oracle.ManagedDataAccess.Client;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

public class DbTypeOracleViewModel: BaseDbTypeViewModel
{
    #region Field Members
    private readonly OracleConnectionStringBuilder _builder;

    private List<DbTypeOracleConnBaseViewModel> _connTypeViewModels;

    private DelegateCommand _testConnectionCommand;
    #endregion
    #region Properties
    #region Constructors and Destructors
    public DbTypeOracleViewModel(IRelationalDataBaseSettings dbSettings, RelationalDbTypes dbType,
        IRelationalDataBaseViewModel parent, bool showTables) : base(dbSettings, dbType, parent, showTables)
    {
        // The saved connection string is parsed only when the settings already describe Oracle. If
        // parsing throws, the view model falls back to an empty builder instead of failing to
        // build.
        try
        {
            if (dbSettings.DbType == RelationalDbTypes.Oracle)
            {
                _builder = new OracleConnectionStringBuilder(DbSettings.ConnectionString);
            }
            else
            {
                _builder = new OracleConnectionStringBuilder();
            }
        }
        catch (Exception)
        {
            _builder = new OracleConnectionStringBuilder();
        }

        // Both mode panels get this same builder instance, so the data source, user and password
        // share one connection string.
        ConnTypeViewModels.Add(new DbTypeOracleConnTnsViewModel(DbSettings, OracleConnectionTypes.TNS, _builder, parent));
        ConnTypeViewModels.Add(new DbTypeOracleConnDataSourceViewModel(DbSettings, OracleConnectionTypes.DataSource, _builder, parent));
    }
    #endregion
    #region Properties
    public string Name => "Oracle";
        /// <summary>
        /// Set the Prefix of the Profile
        /// </summary>
        public string Prefix
        {
            // Prefix is stored on the concrete RelationalDatabase settings object, reached with an
            // as-cast, because it is not part of IRelationalDataBaseSettings.
            get { return (DbSettings as RelationalDatabase).Prefix; }
            set { (DbSettings as RelationalDatabase).Prefix = value; OnPropertyChanged(nameof(Prefix)); }
        }

        public DbTypeOracleConnBaseViewModel SelectedConnTypeViewModel
        {
            get
            {
                // The selection is derived from the settings on each read and is not stored here.
                // Find returns null when no panel's Type matches the stored connection type.
                return ConnTypeViewModels.Find(i => i.Type == DbSettings.OracleConnectionType);
            }
            set
            {
                // Only the mode type is saved. The panel object itself is found again by the
                // getter.
                DbSettings.OracleConnectionType = value.Type;
                OnPropertyChanged("SelectedConnTypeViewModel");
                TestConnectionCommand.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// Created empty on first use and filled by the constructor with the TNS panel first, then
        /// the data source panel.
        /// </summary>
        public List<DbTypeOracleConnBaseViewModel> ConnTypeViewModels
        {
            get
            {
                if (_connTypeViewModels == null)
                {
                    _connTypeViewModels = new List<DbTypeOracleConnBaseViewModel>();
                }
                return _connTypeViewModels;
            }
        }

        public string OracleSchema
        {
            get { return DbSettings.OracleSchema; }
            set
            {
                DbSettings.OracleSchema = value;
                OnPropertyChanged("OracleSchema");
                TestConnectionCommand.InvalidateCanExecute();
            }
        }

        #region UserId
        public string UserId
        {
            get { return _builder.UserID; }
            set
            {
                _builder.UserID = value;
                OnPropertyChanged("UserId");
                DbSettings.ConnectionString = _builder.ConnectionString;
                TestConnectionCommand.InvalidateCanExecute();
            }
        }
        #endregion

        #region IntegratedSecurity
        public bool IsIntegratedSecurity
        {
            get
            {
                // A user ID of exactly "/" is treated as integrated security. Any other value,
                // including an empty one, counts as normal authentication.
                return _builder.UserID.Equals("/");
            }
        }

        public bool IsAuthentication
        {
            get
            {
                return !IsIntegratedSecurity;
            }
        }

        /// <summary>
        /// Switching on sets the user ID to "/", and switching off clears it to empty, so a user
        /// name typed earlier is not restored. Both bound flags are notified because each one is
        /// derived from the user ID.
        /// </summary>
        public void SetIntegratedSecurity(bool isOn)
        {
            if (isOn)
            {
                _builder.UserID = "/";
            }
            else
            {
                _builder.UserID = "";
            }
            DbSettings.ConnectionString = _builder.ConnectionString;
            OnPropertyChanged("IsIntegratedSecurity");
            OnPropertyChanged("IsAuthentication");
            TestConnectionCommand.InvalidateCanExecute();
        }
        #endregion

        #region Test Connection
        public DelegateCommand TestConnectionCommand
        {
            get
            {
                if (_testConnectionCommand is null)
                {
                    // Testing is allowed only while the builder has a non-empty DataSource,
                    // whether it came from a TNS alias or was typed directly.
                    _testConnectionCommand = new DelegateCommand(p => TestConnection(), p => _builder.DataSource.Length > 0);
                }

                return _testConnectionCommand;
            }

        }

        /// <summary>
        /// Runs in two stages. Status text, clearing the list and the busy flag happen
        /// synchronously on the caller's thread, and the database work runs in Task.Run.
        /// OracleException is handled inside the task, and any other exception faults the task and
        /// reaches the OnlyOnFaulted continuation. The outer catch only sees exceptions thrown
        /// before the task is started.
        /// </summary>
        private void TestConnection()
        {
            MessageHandler.SendMessage("Connecting to Oracle...");
            ConnectionTestResult = "Connecting...";
            try
            {
                // The current selection is captured before the list is cleared, so it can be
                // restored if the same name comes back from the database.
                var selectedTable = SelectedTable;
                TablesList.Clear();
                IsBusy = true;
                System.Threading.Tasks.Task.Run(() =>
                {
                    // The timeout is set on the shared builder, so it also becomes part of any
                    // connection string saved later from this builder.
                    _builder.ConnectionTimeout = 15000;

                    using (OracleConnection conn = new OracleConnection(_builder.ConnectionString))
                    {

                        try
                        {
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                var tempList = new List<string>();

                                // With ShowTables off, a successful open still marks the database
                                // valid, but the list stays empty.
                                if (ShowTables)
                                {

                                    // Tables are fetched first, distinct and sorted by name, and
                                    // the owner is passed as a bind parameter taken from
                                    // OracleSchema. For example, tables B and A plus view V give
                                    // the list A, B, V, because views are appended afterwards in
                                    // the order the reader returns them.
                                    OracleCommand cmd = new OracleCommand("SELECT DISTINCT OBJECT_NAME FROM ALL_OBJECTS WHERE OBJECT_TYPE = 'TABLE' AND OWNER = :owner ORDER BY object_name asc", conn);
                                    cmd.Parameters.Add(new OracleParameter("owner", OracleSchema));
                                    using (OracleDataReader reader = cmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            tempList.Add(reader.GetOracleString(0).ToString());
                                        }
                                    }
                                    cmd = new OracleCommand("SELECT VIEW_NAME FROM ALL_VIEWS WHERE Owner = :owner", conn);
                                    cmd.Parameters.Add(new OracleParameter("owner", OracleSchema));
                                    using (OracleDataReader reader = cmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            tempList.Add(reader.GetOracleString(0).ToString());
                                        }
                                    }
                                }

                                // Collection and property changes are bound to WPF controls, so
                                // they are applied on the dispatcher thread rather than on the
                                // worker.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    tempList.ForEach(p => TablesList.Add(p));
                                    OnPropertyChanged("TablesList");

                                    // The selection is restored only when the saved name is in the
                                    // new list. Going through the setter writes it back to
                                    // DbSettings.Table and re-evaluates PreviewTableCommand.
                                    if (TablesList.Contains(selectedTable))
                                    {
                                        SelectedTable = selectedTable;
                                    }
                                    ConnectionTestResult = Resources.Message_Connection_Successfull;
                                    Parent?.IsDatabaseValid = true;
                                    IsBusy = false;
                                });
                            }
                            else
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ConnectionTestResult = Resources.Message_Connection_Failed;
                                    Parent?.IsDatabaseValid = false;
                                    IsBusy = false;
                                });
                            }
                        }
                        catch (OracleException ex)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ConnectionTestResult = Resources.Message_Connection_Failed+": " + ex.Message;
                                Parent?.IsDatabaseValid = false;
                                IsBusy = false;
                            });
                        }
                    }
                }).ContinueWith(t =>
                {
                    // Handles failures other than OracleException, such as errors raised while
                    // reading. GetBaseException unwraps the AggregateException so that the message
                    // shown is the underlying one.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ConnectionTestResult = Resources.Message_Connection_Failed + ": " + t.Exception.GetBaseException().Message;
                        Parent?.IsDatabaseValid = false;
                        IsBusy = false;
                    });
                }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                
            }
            catch (Exception ex)
            {
                ConnectionTestResult = Resources.Message_Connection_Failed + ": " + ex.Message;
                Parent?.IsDatabaseValid = false;
                IsBusy = false;
            }

            finally
            {
                // Raises a change for the status text once more after the synchronous stage, on
                // top of the notification from the setter.
                OnPropertyChanged("ConnectionTestResult");
            }
            // Runs as soon as the background task has been started, not when it finishes.
            PreviewTableCommand.InvalidateCanExecute();
        }
        #endregion
        #region Show Preview Table Record
        /// <summary>
        /// The preview itself belongs to the parent, which refreshes its data grid from the current
        /// settings.
        /// </summary>
        public override void PreviewTable()
        {
            Parent.UpdateDataGrid();
        }

        #endregion
        public override void UpdateView()
        {
            // Only the schema is re-notified. Fields backed by the builder are not reloaded from
            // the settings here.
            OnPropertyChanged("OracleSchema");
        }

        /// <summary>
        /// The password is write-only so it is never read back into the view. Entering the same
        /// text again leaves the connection string and the parent's validity unchanged.
        /// </summary>
        public string Password
        {
            set
            {
                if (!_builder.Password.Equals(value))
                {
                    _builder.Password = value;

                    DbSettings.ConnectionString = _builder.ConnectionString;
                    Parent?.IsDatabaseValid = false;
                }

            }
        }
        
    
    #endregion
    #endregion
}
