using System.Windows;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs;

public partial class ScriptDialog : RadWindow
{
    public ScriptDialog()
    {
        InitializeComponent();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    // The editor selects what the code editor view model asks for (a found text, the line of a compile error).
    private void editor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is CodeEditorViewModel oldEditor)
        {
            oldEditor.SelectionRequested -= Select;
        }

        if (e.NewValue is CodeEditorViewModel newEditor)
        {
            newEditor.SelectionRequested += Select;
        }
    }

    private void Select(int start, int length)
    {
        editor.Focus();
        editor.Select(start, length);
        editor.ScrollToLine(editor.GetLineIndexFromCharacterIndex(start));
    }
}
