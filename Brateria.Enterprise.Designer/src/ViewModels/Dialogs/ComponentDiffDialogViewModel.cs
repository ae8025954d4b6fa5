/*
 * Builds the dialog title from the component's type and name and keeps a bindable list of its
 * differences, both fixed once constructed.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    public class ComponentDiffDialogViewModel
    {
        public ComponentDiffDialogViewModel(string componentName, string componentType, List<ComponentDiffEntry> diffs)
        {
            Header = $"Differences – {componentType}: {componentName}";
            // The entries are copied into a new collection, so later changes to the caller's list
            // do not show up in the dialog.
            Diffs = new ObservableCollection<ComponentDiffEntry>(diffs);
        }

        public string Header { get; }
        public ObservableCollection<ComponentDiffEntry> Diffs { get; }
    }
}
