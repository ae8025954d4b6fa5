/*
 * Code-behind for a Telerik lookup window. It builds the grid columns from the view model's
 * GridHeaders when it is constructed, then forwards Save, the Enter key and double-clicks to the
 * view model's commands. The grid holds editable SearchRow items and ResultRow items.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui.FieldLookupDialogViewModels;

using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Common.UI.Gui;

/// <summary>
/// Interaction logic for FieldLookupDialog.xaml.
/// </summary>
public partial class FieldLookupDialog : RadWindow
{
    /// <summary>
    /// A row-number column comes first, then one column per header, bound by position. With headers
    /// [Code, Name], the columns bind to "Results[0]" and "Results[1]", so header order must match
    /// the order of values in each row's Results.
    /// </summary>
    public FieldLookupDialog(FieldLookupDialogViewModel vm)
    {
        this.InitializeComponent();
        this.DataContext = vm;

        var rowNumberColumn = new RowNumberColumn()
        {
            Header = "#",
            IsVisible = true,
            IsReadOnly = true,
            CellStyle = this.Resources["NumberRowStyle"] as Style,
        };

        this.radGridViewItems.Columns.Add(rowNumberColumn);

        // Running index into Results for each header column.
        int binding = 0;
        foreach (var fieldGridHeader in vm.GridHeaders)
        {
            var gridViewColumn = new Telerik.Windows.Controls.GridViewDataColumn()
            {
                DataMemberBinding = new System.Windows.Data.Binding("Results[" + binding + "]")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                },
                Header = fieldGridHeader.Label,
                IsVisible = fieldGridHeader.IsVisible,
            };

            this.radGridViewItems.Columns.Add(gridViewColumn);

            binding++;
        }

        if (this.radGridViewItems.Columns.Count > 0)
        {
            // The last column takes the remaining width. With no headers, that is the row-number
            // column.
            this.radGridViewItems.Columns[this.radGridViewItems.Columns.Count - 1].Width = new Telerik.Windows.Controls.GridViewLength(1D, Telerik.Windows.Controls.GridViewLengthUnitType.Star);
        }
    }

    /// <summary>
    /// Handles button Cancel click.
    /// </summary>
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        // release dialog result
        this.DialogResult = false;
        // DialogResult is set before Close so the caller reads false.
        this.Close();
    }

    /// <summary>
    /// Handles button Save click.
    /// </summary>
    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        (this.DataContext as FieldLookupDialogViewModel).SaveCommand.Execute(this);
    }

    /// <summary>
    /// Only SearchRow items can be edited; edits on result rows are cancelled.
    /// </summary>
    private void radGridViewItems_BeginningEdit(object sender, Telerik.Windows.Controls.GridViewBeginningEditRoutedEventArgs e)
    {
        // disable read-only rows edit
        if (!(e.Row.DataContext is SearchRow))
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Enter anywhere in the grid runs the search, with the window as the command parameter.
    /// </summary>
    private void radGridViewItems_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            (this.DataContext as FieldLookupDialogViewModel).SearchCommand.Execute(this);
        }
    }

    /// <summary>
    /// Only a selected ResultRow is saved; a double-click on the search row does nothing.
    /// </summary>
    private void radGridViewItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (this.radGridViewItems.SelectedItem is ResultRow)
        {
            (this.DataContext as FieldLookupDialogViewModel).SaveCommand.Execute(this);
        }
    }
}
