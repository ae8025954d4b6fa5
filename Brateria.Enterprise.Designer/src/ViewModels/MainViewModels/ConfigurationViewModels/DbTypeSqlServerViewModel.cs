/*
 * Edits a SQL Server connection string through a SqlConnectionStringBuilder. Each property setter
 * writes one key into the builder, copies the rebuilt string into DbSettings.ConnectionString and
 * marks the parent database as not valid. TestConnectionCommand opens a connection on a worker
 * thread and can also list dbo base tables and views. It posts the outcome to the UI thread
 * through the dispatcher, and only a successful open sets the parent valid again. UpdateView works
 * in the other direction, reloading the builder from the stored string.
 */
using Microsoft.Data.SqlClient;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.Interfaces;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.Views.Dialogs;
using System;
using System.Data;
using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels
{
    public class DbTypeSqlServerViewModel : BaseDbTypeViewModel
    {
        #region Members

        /// <summary>
        /// All getters read from this builder. Each setter copies its full string back to
        /// DbSettings, so both stay in step.
        /// </summary>
        private readonly SqlConnectionStringBuilder _builder;

        private DelegateCommand _testConnectionCommand;
        private DelegateCommand _dbInternalLookupCommand;

        #endregion

        #region Constructors

        public DbTypeSqlServerViewModel(IRelationalDataBaseSettings dbSettings, RelationalDbTypes dbType, IRelationalDataBaseViewModel parent, bool showTables)
            : base(dbSettings, dbType, parent, showTables)
        {
            // The stored string is parsed only when the settings already hold SqlServer. Otherwise the
            // builder starts empty, so a string written for another provider is never fed to the
            // SQL Server parser.
            _builder = new SqlConnectionStringBuilder(dbSettings.DbType == RelationalDbTypes.SqlServer ? DbSettings.ConnectionString : String.Empty);
        }

        #endregion

        #region Properties

        public string Name => "SQL Server";

        public string DataSource
        {
            get { return _builder.DataSource; }
            set
            {
                // An unchanged value returns early, so no notification is raised and the parent's
                // validation state is kept.
                if (_builder.DataSource.Equals(value))
                    return;
                _builder.DataSource = value;
                OnPropertyChanged("DataSource");
                DbSettings.ConnectionString = _builder.ConnectionString;
                // Any edit cancels an earlier successful test. Only TestConnection sets the flag
                // back to true.
                if (Parent != null) Parent.IsDatabaseValid = false;
                // DataSource and InitialCatalog are the two values the command's can-execute check
                // reads, so only their setters re-query it.
                TestConnectionCommand.InvalidateCanExecute();
            }
        }

        public string UserId
        {
            get { return _builder.UserID; }
            set
            {
                if (_builder.UserID.Equals(value))
                    return;
                _builder.UserID = value;
                OnPropertyChanged("UserId");
                DbSettings.ConnectionString = _builder.ConnectionString;
                if (Parent != null) Parent.IsDatabaseValid = false;
            }
        }

        public string InitialCatalog
        {
            get { return _builder.InitialCatalog; }
            set
            {
                if (_builder.InitialCatalog.Equals(value))
                    return;
                _builder.InitialCatalog = value;
                OnPropertyChanged("InitialCatalog");
                DbSettings.ConnectionString = _builder.ConnectionString;
                if (Parent != null) Parent.IsDatabaseValid = false;
                TestConnectionCommand.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// This is read-only and changes only through SetIntegratedSecurity. That method also
        /// raises IsAuthentication because it is derived from this value.
        /// </summary>
        public bool IsIntegratedSecurity => _builder.IntegratedSecurity;

        public bool IsTrustServerCertificate
        {
            get { return _builder.TrustServerCertificate; }
            set
            {
                if (_builder.TrustServerCertificate == value)
                    return;
                _builder.TrustServerCertificate = value;
                DbSettings.ConnectionString = _builder.ConnectionString;
                OnPropertyChanged("IsTrustServerCertificate");
                if (Parent != null) Parent.IsDatabaseValid = false;
            }
        }

        public bool IsMultiSubnetFailover
        {
            get { return _builder.MultiSubnetFailover; }
            set
            {
                if (_builder.MultiSubnetFailover == value)
                    return;
                _builder.MultiSubnetFailover = value;
                DbSettings.ConnectionString = _builder.ConnectionString;
                OnPropertyChanged("IsMultiSubnetFailover");
                if (Parent != null) Parent.IsDatabaseValid = false;
            }
        }

        /// <summary>
        /// For example, with integrated security on this is false, and the login fields can be tied
        /// to it.
        /// </summary>
        public bool IsAuthentication => !IsIntegratedSecurity;

        public void SetIntegratedSecurity(bool isOn)
        {
            if (_builder.IntegratedSecurity == isOn)
                return;
            _builder.IntegratedSecurity = isOn;
            DbSettings.ConnectionString = _builder.ConnectionString;
            OnPropertyChanged("IsIntegratedSecurity");
            OnPropertyChanged("IsAuthentication");
            if (Parent != null) Parent.IsDatabaseValid = false;
        }

        /// <summary>
        /// The lookup button is shown only when the parent is a BaseConfigurationViewModel.
        /// </summary>
        public Visibility InternalLookupVisibility => Parent is BaseConfigurationViewModel ? Visibility.Visible : Visibility.Collapsed;

        #endregion

        #region Commands

        public DelegateCommand TestConnectionCommand
        {
            get
            {
                if (_testConnectionCommand == null)
                {
                    // The command is created once on first access. It is enabled only when both
                    // the server and the database are non-empty, so DataSource "srv" with an empty
                    // catalog leaves it disabled.
                    _testConnectionCommand = new DelegateCommand(
                        p => TestConnection(),
                        p => !String.IsNullOrEmpty(_builder.DataSource) && !String.IsNullOrEmpty(_builder.InitialCatalog));
                }
                return _testConnectionCommand;
            }
        }

        public DelegateCommand DbInternalLookupCommand
        {
            get
            {
                if (_dbInternalLookupCommand == null)
                {
                    _dbInternalLookupCommand = new DelegateCommand(
                        p => DbQuickLookup(),
                        p => true);
                }
                return _dbInternalLookupCommand;
            }
        }

        #endregion

        #region Methods

        void TestConnection()
        {
            Common.UI.Gui.MessageHandler.SendMessage("Connecting to Sql Server...");
            ConnectionTestResult = "Connecting...";

            try
            {
                // The selection is captured before the list is cleared, so it can be restored if
                // the same name comes back.
                var selectedTable = SelectedTable;
                TablesList.Clear();
                IsBusy = true;

                System.Threading.Tasks.Task.Run(() =>
                {
                    // The five-second timeout is written into the builder itself, so it also
                    // appears in the string the next setter copies into DbSettings.
                    _builder.ConnectTimeout = 5;
                    using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
                    {
                        try
                        {
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                var tempList = new System.Collections.Generic.List<string>();
                                // Without ShowTables the run only checks that the connection
                                // opens, and the list stays empty.
                                if (ShowTables)
                                {
                                    // Only base tables in the dbo schema are listed here. The next
                                    // query adds the names of all views from sys.views.
                                    SqlCommand cmd = new SqlCommand("SELECT TABLE_NAME FROM information_schema.tables WHERE TABLE_TYPE='BASE TABLE' AND TABLE_SCHEMA = 'dbo'", connection);
                                    using (var dr = cmd.ExecuteReader())
                                        while (dr.Read())
                                            tempList.Add(dr.GetSqlString(0).ToString());

                                    cmd = new SqlCommand("SELECT NAME FROM sys.views", connection);
                                    using (var dr = cmd.ExecuteReader())
                                        while (dr.Read())
                                            tempList.Add(dr.GetSqlString(0).ToString());
                                }

                                // The bound collection and properties are updated on the UI
                                // thread. Invoke waits for that work, so the using block keeps the
                                // connection open until it finishes.
                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    tempList.ForEach(AddToList);
                                    OnPropertyChanged("TablesList");

                                    if (TablesList.Contains(selectedTable))
                                        SelectedTable = selectedTable;

                                    ConnectionTestResult = Resources.Message_Connection_Successfull;
                                    if (Parent != null) Parent.IsDatabaseValid = true;

                                    IsBusy = false;
                                }));
                            }
                            else
                            {
                                // This branch covers an Open call that returned without an
                                // exception but left the connection in a state other than open. It
                                // reports failure without an error message.
                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(SetFalseMessage));
                            }
                        }
                        catch (SqlException ex)
                        {
                            // The server's error text is appended to the failure message, for
                            // example "<failed message>: <SqlException message>".
                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                ConnectionTestResult = Resources.Message_Connection_Failed
                                                     + ": " + ex.Message;
                                if (Parent != null) Parent.IsDatabaseValid = false;

                                IsBusy = false;
                            }));
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // The worker is started without being awaited. This handler therefore sees only
                // exceptions raised on the calling thread before or while the task is queued.
                ConnectionTestResult = Resources.Message_Connection_Failed
                                     + ": " + ex.Message;
                if (Parent != null) Parent.IsDatabaseValid = false;

                IsBusy = false;
            }
            finally
            {
                // This runs as soon as the task is queued, not when the test finishes.
                OnPropertyChanged("ConnectionTestResult");
            }
        }

        void DbQuickLookup()
        {
            // The dialog receives the stored connection string and is shown modally, owned by the
            // application's first window.
            var vm = new DbInternalLookupDialogViewModel(DbSettings.ConnectionString);
            var dialog = new DbInternalLookupDialog
            {
                Owner = Application.Current.Windows[0],
                DataContext = vm
            };
            dialog.ShowDialog();
        }

        #endregion

        #region Interface

        /// <summary>
        /// The password is write-only, with no getter and no change notification. The builder holds
        /// it and it is copied into the stored string like the other keys.
        /// </summary>
        public string Password
        {
            set
            {
                if (!_builder.Password.Equals(value))
                {
                    _builder.Password = value;
                    DbSettings.ConnectionString = _builder.ConnectionString;
                    if (Parent != null) Parent.IsDatabaseValid = false;
                }
            }
        }

        #endregion

        #region Methods: Interface

        public override void PreviewTable()
        {
            // Refreshing the preview is left entirely to the parent view model.
            Parent.UpdateDataGrid();
        }

        public override void UpdateView()
        {
            // Assigning ConnectionString replaces every key in the builder. Only DataSource and
            // InitialCatalog are re-announced to the view.
            _builder.ConnectionString = DbSettings.ConnectionString;
            OnPropertyChanged("DataSource");
            OnPropertyChanged("InitialCatalog");
        }

        #region Helpers

        /// <summary>
        /// This is used as the method group in tempList.ForEach, so each name is added on the UI
        /// thread.
        /// </summary>
        void AddToList(string p)
        {
            TablesList.Add(p);
        }

        void SetFalseMessage()
        {
            ConnectionTestResult = Resources.Message_Connection_Failed;
            if (Parent != null) Parent.IsDatabaseValid = false;
            IsBusy = false;
        }

        #endregion

        #endregion
    }
}
