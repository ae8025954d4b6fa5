/*
 * Runs a lookup query typed by the user against the database named by the connection string and
 * shows the rows in a grid. The command passes its parameter, which must be a RadGridView, to
 * RunDBLookup. That method runs the text checks in CanRunQuery first and fills a DataTable only
 * when they pass. Refused statements and failures both end in an error popup rather than an
 * exception.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Data.SqlClient;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs;

public class DbInternalLookupDialogViewModel : ViewModelBase
{
    #region Private Fields

    #endregion

    #region Constructors

    public DbInternalLookupDialogViewModel(String connectionString)
    {
        // Starts empty, so CanRunQuery refuses to run until text has been entered.
        SQLSelectStatement = String.Empty;
        ConnectionString = connectionString;
    }

    #endregion

    #region Public Properties

    public String SQLSelectStatement { get; set; }

    private String ConnectionString { get; set; }

    #endregion
    #region Public Commands

    private DelegateCommand _dbQuickLookupCommand;
    public DelegateCommand DBQuickLookupCommand => _dbQuickLookupCommand ??= new DelegateCommand(p => RunDBLookup((RadGridView)p), p => true);

    #endregion

    #region Other Code

    private Boolean CanRunQuery
    {
        get
        {
            if (String.IsNullOrWhiteSpace(SQLSelectStatement))
            {
                return false;
            }

            // Text checks only. The statement must start with SELECT after upper-casing, with no
            // leading whitespace. It must not contain DELETE, INSERT or UPDATE anywhere, so a
            // column named UPDATED_AT is also refused. Other statement keywords are refused as whole words.
            if (!SQLSelectStatement.ToUpper().StartsWith("SELECT"))
            {
                return false;
            }
            if (SQLSelectStatement.ToUpper().Contains("DELETE") || SQLSelectStatement.ToUpper().Contains("INSERT") || SQLSelectStatement.ToUpper().Contains("UPDATE"))
            {
                return false;
            }
            // INTO is listed so that SELECT ... INTO, which creates a table, is refused even
            // though it starts with SELECT.
            if (Regex.IsMatch(SQLSelectStatement, @"\b(DROP|ALTER|CREATE|TRUNCATE|MERGE|EXEC|EXECUTE|GRANT|REVOKE|DENY|INTO|DBCC|SHUTDOWN|KILL|BACKUP|RESTORE|BULK|OPENROWSET|OPENQUERY|OPENDATASOURCE)\b", RegexOptions.IgnoreCase))
            {
                return false;
            }

            return true;
        }
    }

    private void RunDBLookup(RadGridView r)
    {
        try
        {
            if (CanRunQuery)
            {
                using SqlDataAdapter adapter = new SqlDataAdapter(SQLSelectStatement, new SqlConnection(ConnectionString));
                using DataTable data = new DataTable("");
                // Fill opens the connection itself when it is closed, and builds the table's
                // columns and rows from the query result.
                adapter.Fill(data);
                r.ItemsSource = data.DefaultView;
            }
            else
            {
                MessageHandler.SendPopupError.Invoke("Error executing query", "Only SELECT queries can be executed.");
            }
        }
        catch (Exception ex)
        {
            // Unwraps to the innermost exception so the popup shows the underlying database
            // message rather than a wrapper's text.
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            MessageHandler.SendPopupError.Invoke("Error executing query", ex.Message);
        }
    }

    #endregion
}
