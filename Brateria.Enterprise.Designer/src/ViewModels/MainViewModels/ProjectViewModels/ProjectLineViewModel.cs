/*
 * A tree node for one Project in a project list, holding the Project, the shared list it belongs
 * to and a LinkedTo label. Renames are trimmed, and a popup refuses them when another project in
 * ProjectsCollection.Projects already has that name in any casing. EditItem opens a settings
 * dialog on a copy loaded by Id, or brings an already open dialog with the same title to the
 * front. When that dialog closes, Dialog_PreviewClosed reloads Item from ProjectsCollection by Id
 * and puts this node back into the parent's Items at the slot with that Id.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;

public class ProjectLineViewModel : TreeViewItemViewModel, IGuidIdentified, ISettingsObjectViewModel
{
    #region Fields

    private readonly List<Project> _items;
    private string _linkedTo;
    private readonly string _typeDesc;

    #endregion Fields

    #region Constructors

    public ProjectLineViewModel(TreeViewItemViewModel parent, Project item, string typeDesc, string linkedTo, List<Project> items)
        : base(parent)
    {
        Item = item;
        _typeDesc = typeDesc;
        _linkedTo = linkedTo;
        _items = items;
    }

    #endregion Constructors

    #region Properties

    public List<Project> Items => _items;

    public ISettingsObject SettingsObject => Item;

    public Project Item { get; set; }

    #endregion Properties

    public override string Name
    {
        get => Item.Name;
        set
        {
            value = value?.Trim();
            if (Item.Name is null || !Item.Name.Equals(value))
            {
                // The check ignores case and skips Item itself. Renaming 'Alpha' to 'alpha'
                // passes, while 'ALPHA' is refused if a different project is already named
                // 'alpha'.
                if (!ProjectsCollection.Projects.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) && p != Item))
                {
                    Item.Name = value;
                }
                else
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ObjectName_Title, string.Format(Designer.Properties.Resources.Message_Error_ProjectFileExists, value));
                }
                // This is raised in both branches so the bound editor re-reads Item.Name, which
                // still holds the old name after a refusal.
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    public string Description
    {
        get => Item.Description;
        set
        {
            if (Item.Description is null || !Item.Description.Equals(value))
            {
                Item.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    public Guid Id
    {
        get => Item.Id;
        set
        {
            if (!Item.Id.Equals(value))
            {
                Item.Id = value;
                OnPropertyChanged(nameof(Id));
            }
        }
    }

    public string LinkedTo
    {
        get => _linkedTo;
        set
        {
            _linkedTo = value;
            OnPropertyChanged(nameof(LinkedTo));
        }
    }

    internal void RemoveItem()
    {
        // Removes the Project only from the list passed in at construction.
        _items.Remove(Item);
    }

    public void EditItem()
    {
        MessageHandler.SendMessage.Invoke(string.Format(Designer.Properties.Resources.Message_EditProfile, Name));
        var tmp = ProjectsCollection.LoadSettingsCopy(Id, Items);

        List<object> parameters = [tmp];
        Type type = typeof(object);
        var verticalScrollBarVisibility = ScrollBarVisibility.Auto;

        if (tmp is not null)
        {
            type = typeof(ProjectBaseViewModel);
        }
        // The copy is passed as the single constructor argument, so the created view model edits
        // tmp, not Item.
        var settingsObject = (ProjectBaseViewModel)Activator.CreateInstance(type, args: [.. parameters]);

        SettingsDialogViewModel vm = new(settingsObject, this, tmp.GetType().ToString(), Items)
        {
            ScrollBarVisibility = verticalScrollBarVisibility
        };

        // Dialogs are matched by window title, so a second EditItem on the same object activates
        // the open window instead of opening another.
        var dc = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title.Equals(vm.DialogName));
        if (dc is null)
        {
            SettingsDialog view = new();
            view.PreviewClosed += Dialog_PreviewClosed;
            view.DataContext = vm;
            view.Owner = Application.Current.Windows[0];
            view.Show();
        }
        else
        {
            dc.Activate();
        }
    }

    private void Dialog_PreviewClosed(object? sender, WindowPreviewClosedEventArgs e)
    {
        // Item is looked up again by Id because the edits were made on the copy. First throws if
        // no project with this Id remains in the collection.
        Item = ProjectsCollection.Projects.First(p => p.Id.Equals(Item.Id));
        for (int i = 0; i < (Parent as ProjectsViewModel).Items.Count; i++)
        {
            // The parent slot whose Id matches is assigned this node again.
            if (Id.Equals((Parent as ProjectsViewModel).Items[i].Id))
            {
                (Parent as ProjectsViewModel).Items[i] = this;
            }
        }

        (sender as SettingsDialog).PreviewClosed -= Dialog_PreviewClosed;
        Application.Current.Windows[0].Activate();
    }
}
