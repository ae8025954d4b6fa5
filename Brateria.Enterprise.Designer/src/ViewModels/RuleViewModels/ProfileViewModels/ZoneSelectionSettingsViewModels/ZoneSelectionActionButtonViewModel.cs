using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels;

/// <summary>
/// ViewModel that represents the action button settings for zone selection Rule.
/// </summary>
/// <seealso cref="TreeViewItemViewModel" />
public class ZoneSelectionActionButtonViewModel : TreeViewItemViewModel
{
    /// <summary>
    /// This list is filled on the first read of IconsList from the png files in the icons folder,
    /// and it is never refreshed. Icons added later appear only in a new view model.
    /// </summary>
    private List<string> _iconsList;
    /// <summary>
    /// Initializes a new instance of the <see cref="ZoneSelectionActionButtonViewModel" /> class.
    /// </summary>
    /// <param name="button"></param>
    /// <param name="settings"></param>
    /// <param name="parent">The parent.</param>
    public ZoneSelectionActionButtonViewModel(ZoneSelectionActionButton button, ZoneSelectionSettings settings, TreeViewItemViewModel parent)
        : base(parent, false)
    {
        Button = button;
        Settings = settings;
    }
    /// <summary>
    /// Gets or sets the button.
    /// </summary>
    /// <value>
    /// The button.
    /// </value>
    public ZoneSelectionActionButton Button { get; set; }
    /// <summary>
    /// Gets or sets the settings.
    /// </summary>
    /// <value>
    /// The settings.
    /// </value>
    public ZoneSelectionSettings Settings { get; set; }
    /// <summary>
    /// Gets or sets the name of the button.
    /// </summary>
    /// <value>
    /// The name of the button.
    /// </value>
    public string ButtonName
    {
        get => Button.Name;
        set
        {
            Button.Name = value;
            OnPropertyChanged(nameof(ButtonName));
        }
    }

    /// <summary>
    /// Gets or sets the text on the action button.
    /// </summary>
    /// <value>
    /// The text.
    /// </value>
    public string Text
    {
        get => Button.Text;
        set
        {
            if (Button.Text == value)
            {
                return;
            }

            Button.Text = value;
            OnPropertyChanged(nameof(Text));
        }
    }


    /// <summary>
    /// Gets or sets the icon on the action button.
    /// </summary>
    /// <value>
    /// The icon.
    /// </value>
    public string ButtonIcon
    {
        // The getter strips folder and extension so the value matches an IconsList entry. The
        // setter stores the value as given and compares it with the full stored string. For
        // example, a stored "ok.png" reads as "ok", and writing "ok" counts as a change.
        get => Path.GetFileNameWithoutExtension(Button.Icon);
        set
        {
            if (Button.Icon == value)
            {
                return;
            }
            Button.Icon = value;
            OnPropertyChanged(nameof(ButtonIcon));
        }
    }

    public List<string> IconsList
    {
        get
        {
            if (_iconsList == null)
            {
                _iconsList = new List<string>();
                // GetFileSystemInfos throws DirectoryNotFoundException when the icons folder does
                // not exist.
                FileSystemInfo[] infos = new DirectoryInfo(GetIconsDirectory()).GetFileSystemInfos("*.png");
                foreach (var fileSystemInfo in infos)
                {
                    // Besides adding to the list, this assigns Name on every pass, so after the
                    // loop Name holds the last icon's name.
                    _iconsList.Add(Name = Path.GetFileNameWithoutExtension(fileSystemInfo.Name));
                }
            }
            return _iconsList;
        }
    }

    /// <summary>
    /// Gets or sets the action that will be performed when button clicked.
    /// </summary>
    /// <value>
    /// The action.
    /// </value>
    public ZoneSelectionButtonActions Action
    {
        get => Button.Action;
        set
        {
            if (Button.Action == value)
            {
                return;
            }

            Button.Action = value;
            OnPropertyChanged(nameof(Action));
        }
    }

    /// <summary>
    /// Gets the list of actions that will be performed when button clicked.
    /// </summary>
    /// <value>
    /// The actions list.
    /// </value>
    public IEnumerable<KeyValuePair<string, string>> ActionsList => EnumHelper.GetAllValuesAndDescriptions<ZoneSelectionButtonActions>();
    private string GetIconsDirectory()
    {
        // The icons folder sits beside this assembly. For example, C:\App\Designer.dll gives
        // C:\App\icons. Unescaping turns percent-encoded characters in the path back into plain
        // ones.
        var codeBase = Assembly.GetExecutingAssembly().Location;
        var uriBuilder = new UriBuilder(codeBase);
        var path = Uri.UnescapeDataString(uriBuilder.Path);

        return Path.Combine(Path.GetDirectoryName(path), "icons");
    }
}
