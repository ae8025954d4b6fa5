/*
 * Wraps a Project settings object for editing. Name, Description, ProjectPath and Id read from
 * Item and write back to it, and each setter raises a change notification only when the new value
 * differs from the current one. BrowseCommand calls Browse, which shows a file dialog and stores
 * the chosen file in ProjectPath; that setter then notifies the binding. SettingsObject exposes
 * the same Item through the settings interface.
 */
using System.IO;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;

public class ProjectBaseViewModel : TreeViewItemViewModel, ISettingsObjectViewModel
{

    public ProjectBaseViewModel(Project item)
    {
      Item = item;
    }

    public Project Item { get; set; }

    public override string Name
    {
        get => Item.Name;
        set
        {
            // A null current name always counts as a change, so the assignment goes through even
            // when value is also null. The comparison is ordinal and case-sensitive.
            if (Item.Name is null || !Item.Name.Equals(value))
            {

                Item.Name = value;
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

    public string ProjectPath
    {
        get => Item.ProjectPath;
        set
        {
            if (Item.ProjectPath is null || !Item.ProjectPath.Equals(value))
            {
                Item.ProjectPath = value;
                OnPropertyChanged(nameof(ProjectPath));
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

    private DelegateCommand _browseCommand;

    public DelegateCommand BrowseCommand
    {
        get
        {
            // The command is created on first access and then reused. Its can-execute delegate
            // returns true, so the command is always enabled.
            return _browseCommand ??= new DelegateCommand(p =>
            {
                Browse();
            }, p =>
            {
                return true;
            });
        }
    }

    protected void Browse()
    {
        var br = new BrowseHandler()
        {
            DefaultExtension = ".*",
            DefaultFilter = "Brateria configuration Files (.ocf)|*.ocf"
        };

        // The dialog starts in the folder of the current path only when that folder exists. For
        // example, a path dir\main.ocf gives dir.
        if (!string.IsNullOrWhiteSpace(ProjectPath) && Directory.Exists(Path.GetDirectoryName(ProjectPath)))
        {
            br.InitialDirectory = Path.GetDirectoryName(ProjectPath);
        }

        if (br.OpenFileDialog())
        {
            ProjectPath = br.SelectedLocation;
        }
    }

    public ISettingsObject SettingsObject => Item;
}
