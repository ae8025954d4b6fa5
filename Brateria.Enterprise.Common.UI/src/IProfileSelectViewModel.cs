/*
 * Declares a view model for choosing and editing a settings profile. It provides Telerik commands
 * for edit, cancel, save and save-as, state flags, and the selected profile within its list.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Collections.Generic;
using System.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Common.UI.Gui
{
    public interface IProfileSelectViewModel
    {
        void CheckProfileEditing();
        void ComposeContextMenuTree();
        DelegateCommand CancelProfileCommand { get; }

        DelegateCommand EditProfileCommand { get; }

        bool IsActiveInTree { get; }

        bool IsProfileDefaultVisible { get; set; }

        /// <summary>
        /// Detail and save panes are exposed as WPF Visibility, while the default, edit and
        /// selecting states are plain bools.
        /// </summary>
        Visibility IsProfileDetailVisible { get; }

        bool IsProfileEditEnabled { get; set; }

        bool IsProfileEditing { get; }

        Visibility IsProfileSaveVisible { get; }

        bool IsProfileSelecting { get; set; }

        string Name { get; set; }

        string ProfileName { get; }

        SettingsProfileViewModel ProfileViewModel { get; set; }

        DelegateCommand SaveAsProfileCommand { get; }

        string SaveAsText { get; set; }

        DelegateCommand SaveProfileCommand { get; }

        SettingsProfile SelectedProfile { get; set; }

        List<SettingsProfile> SettingsProfiles { get; }

        float TreeIconOpacity { get; }

        void LoadProfileSelectedViewModel();

        IActivityContainer ActivityContainer { get; set; }
    }
}
