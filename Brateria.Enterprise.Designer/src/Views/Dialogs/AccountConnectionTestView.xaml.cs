/*
 * Builds a dialog that shows a connection test's results in a Telerik grid whose columns come from
 * the view model's header list. Closing the window ends the test through the view model.
 */
using System;
using System.Windows.Data;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.AccountConnectionTestViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

/// <summary>
/// Interactielogica voor AccountConnectionTestView.xaml
/// </summary>
public partial class AccountConnectionTestView
{
    public AccountConnectionTestView(AccountConnectionTestViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        foreach (GridHeader header in vm.GridHeaders)
        {
            GridViewDataColumn column = new GridViewDataColumn
            {
                DataMemberBinding = new Binding(header.BindingName),
                Header = header.Label,
                IsReadOnly = true
            };
            radGridViewItems.Columns.Add(column);
            // RulesString and ParentMailFolder keep the grid's default width; every other column
            // gets one star, so those columns split the remaining width equally.
            if (!header.BindingName.Equals("RulesString") && !header.BindingName.Equals("ParentMailFolder"))
            {
                column.Width = new GridViewLength(1, GridViewLengthUnitType.Star);
            }
        }
    }

    private void Window_Closing(object sender, WindowClosedEventArgs e)
    {
        ((AccountConnectionTestViewModel)DataContext).CloseTest();
    }
}
