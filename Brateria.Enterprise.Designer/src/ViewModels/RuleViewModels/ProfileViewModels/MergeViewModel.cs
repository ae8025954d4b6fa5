/*
 * View model for a merge settings profile. Its properties write straight through to the
 * `MergeSettings` held by the base class and raise notifications only when a value really changes.
 * Two visibility properties derive from `MergeType`, so its setter also notifies them. The
 * document type picker is filled by walking up the tree to the enclosing workflow and reading the
 * document types that occur in it.
 */
using Brateria.Enterprise.Activities.Merge.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public class MergeViewModel : SettingsProfileViewModel
{
    public MergeSettings Settings
    {
        // Hard cast: a profile of another type makes every member that reads `Settings` throw.
        get => (MergeSettings)SelectedProfile;
        set
        {
            SelectedProfile = value;
            OnPropertyChanged("Settings");
        }
    }

    public MergeTypes MergeType
    {
        get => Settings.MergeType;
        set
        {
            if (Settings.MergeType != value)
            {
                Settings.MergeType = value;
                OnPropertyChanged("MergeType");
                // The visibility properties have no setters, so they are refreshed here whenever
                // the type changes.
                OnPropertyChanged("MergeMediaVisibility");
                OnPropertyChanged("RestrictToParentVisibility");
            }
        }
    }

    public IEnumerable<KeyValuePair<string, string>> MergeTypesList => EnumHelper.GetAllValuesAndDescriptions<MergeTypes>();

    public int MergeCount
    {
        get => Settings.MergeCount;
        set
        {
            if (Settings.MergeCount != value)
            {
                Settings.MergeCount = value;
                OnPropertyChanged("MergeCount");
            }
        }
    }

    public bool AllowMergeCountMismatch
    {
        get => Settings.AllowMergeCountMismatch;
        set
        {
            if (Settings.AllowMergeCountMismatch != value)
            {
                Settings.AllowMergeCountMismatch = value;
                OnPropertyChanged("AllowMergeCountMismatch");
            }
        }
    }

    public bool MergeMedia
    {
        get => Settings.MergeMedia;
        set
        {
            if (Settings.MergeMedia != value)
            {
                Settings.MergeMedia = value;
                OnPropertyChanged("MergeMedia");
            }
        }
    }

    public Visibility MergeMediaVisibility
    {
        get
        {
            // The media option is shown for every merge type except `MergeMedia` itself.
            if (MergeType != MergeTypes.MergeMedia)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }
    }

    public bool RestrictToParent
    {
        get => Settings.RestrictToParent;
        set
        {
            if (Settings.RestrictToParent != value)
            {
                Settings.RestrictToParent = value;
                OnPropertyChanged("RestrictToParent");
            }
        }
    }

    public Visibility RestrictToParentVisibility
    {
        get
        {
            // The restrict-to-parent option is shown only for `MergeToFirst` and `MergeSameType`;
            // all other types collapse it.
            if (MergeType != MergeTypes.MergeToFirst && MergeType != MergeTypes.MergeSameType)
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }
    }

    public string DocumentTypeName
    {
        get => Settings.DocumentTypeName;
        set
        {
            // The null check comes first because calling `Equals` on a null name would throw.
            // While the stored name is null, any value is assigned, including null, and a
            // notification is raised.
            if (Settings.DocumentTypeName == null || !Settings.DocumentTypeName.Equals(value))
            {
                Settings.DocumentTypeName = value;
                OnPropertyChanged("DocumentTypeName");
            }
        }
    }

    public List<string> DocumentTypeNamesList
    {
        get
        {
            List<string> list = new List<string>();
            // Without a parent, the only choice offered is the stored name, which may be null.
            if (base.Parent != null)
            {
                TreeViewItemViewModel treeViewItemViewModel = base.Parent;
                // Climbs parent links until a `WorkflowViewModel` is found. If none is found, the
                // list stays empty.
                while (treeViewItemViewModel != null && !(treeViewItemViewModel is WorkflowViewModel))
                {
                    treeViewItemViewModel = treeViewItemViewModel.Parent;
                }
                if (treeViewItemViewModel != null)
                {
                    TreeViewItemViewModel profileSelectViewModel;
                    for (profileSelectViewModel = this; !(profileSelectViewModel is BaseProfileSelectViewModel); profileSelectViewModel = profileSelectViewModel.Parent)
                    {
                    }
                    WorkflowBase workflow = ((WorkflowViewModel)treeViewItemViewModel).Workflow;
                    // Each read rebuilds the list from the workflow's document types, projected to
                    // names and sorted alphabetically with the default string comparer. Duplicate
                    // names are not removed.
                    list = workflow.DocumentTypesInFlow.Select((DocumentType p) => p.Name).OrderBy((string p) => p).ToList();
                }
            }
            else
            {
                list.Add(Settings.DocumentTypeName);
            }
            return list;
        }
    }

    public MergeViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
        : base(selectedProfile, parent)
    {
    }
}
