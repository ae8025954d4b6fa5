/*
 * Backs the settings dialog for an activity container. The title, name and description are all
 * read and written through the ActivityContainer held by the supplied profile-select view model,
 * and change notifications keep the bindings current. Disposing this view model also disposes that
 * profile-select view model.
 */
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs;

public class ActivityContainerSettingsDialogViewModel : ViewModelBase
{
    private BaseProfileSelectViewModel _settingsVm;

    /// <summary>
    /// SettingsVm is assigned through its setter, so DialogName is announced as soon as the view
    /// model is available. The container and node are only stored.
    /// </summary>
    public ActivityContainerSettingsDialogViewModel(ActivityContainer container, BaseProfileSelectViewModel settingsVm, NodeViewModelBase node)
    {
        SettingsVm = settingsVm;
        Container = container;
        Node = node;
        ScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    public ScrollBarVisibility ScrollBarVisibility { get; set; }

    /// <summary>
    /// Name and Description do not use this property. They go through SettingsVm.ActivityContainer.
    /// </summary>
    private ActivityContainer Container { get; set; }

    internal NodeViewModelBase Node { get; set; }

    /// <summary>
    /// Example: ActivityType Import and Name Inbox give "Import Settings - Inbox".
    /// </summary>
    public string DialogName => SettingsVm.ActivityContainer.ActivityType + " Settings - " + SettingsVm.ActivityContainer.Name;

    public string Name
    {
        get => SettingsVm.ActivityContainer.Name;
        set
        {
            SettingsVm.ActivityContainer.Name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public string Description
    {
        get => SettingsVm.ActivityContainer.Description;
        set
        {
            SettingsVm.ActivityContainer.Description = value;
            OnPropertyChanged(nameof(Description));
        }
    }

    private string SettingsXml { get; set; }

    public bool IsSaveChecked { get; set; }

    internal void CheckSettingsChanged()
    {
        SettingsVm.CheckProfileEditing();
    }
    public BaseProfileSelectViewModel SettingsVm
    {
        get => _settingsVm;
        set
        {
            _settingsVm = value;
            OnPropertyChanged(nameof(SettingsVm));
            OnPropertyChanged(nameof(DialogName));
        }
    }
    public ISettingsObjectViewModel OrgSettingsVm { get; set; }


    protected override void Dispose(bool disposing)
    {
        // Managed members are released only on an explicit dispose. The base is disposed first,
        // and SettingsVm may be null.
        if (disposing)
        {
            base.Dispose(true);
            SettingsVm?.Dispose();
        }
    }
}
