/*
 * Wraps one flow-condition route for editing. The name, display name and description forward to
 * the route's settings and raise change notifications, and the condition type is changed through
 * the route's UpdateFlowConditionType. A child view model for the current condition type is built
 * in the constructor and rebuilt after each type change, and FlowConditionTypeVm raises a change
 * so the detail view follows. The owning workflow is kept so the script child can count script
 * uses across workflows.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FlowConditionsViewModels;

public partial class FlowConditionRouteViewModel : TreeViewItemViewModel
{
    private TreeViewItemViewModel _flowConditionTypeVm;

    public FlowConditionRouteViewModel(FlowConditionRoute settings, Core.Settings.Workflow workflow, TreeViewItemViewModel parent) : base(parent, false)
    {
        Settings = settings;
        Workflow = workflow;
        RefreshConditionType();
    }

    #region Properties

    public FlowConditionRoute Settings { get; set; }
    internal Core.Settings.Workflow Workflow { get; set; }

    public FlowConditionTypes ConditionType
    {
        get => Settings.FlowConditionType;
        set
        {
            // Choosing the same type again does nothing, so the existing child view model and its
            // edits are kept.
            if (value != Settings.FlowConditionType)
            {
                Settings.UpdateFlowConditionType(value);
                OnPropertyChanged(nameof(ConditionType));
                // This must come after UpdateFlowConditionType, because the rebuild reads the
                // route's updated type and type object.
                RefreshConditionType();

            }
        }
    }

    public override string Name
    {
        get => Settings.Name;
        set
        {
            if (!value.Equals(Settings.Name))
            {
                Settings.Name = value;
                OnPropertyChanged(nameof(Name));
                // A route whose Id is still empty gets a new one the first time its name changes
                // here.
                if (Settings.Id.Equals(Guid.Empty)) Settings.Id = Guid.NewGuid();
            }
        }
    }

    public string DisplayName
    {
        get => Settings.DisplayName;
        set
        {
            if (Settings.DisplayName != value)
            {
                Settings.DisplayName = value;
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string Description
    {
        get => Settings.Description;
        set
        {
            if (Settings.Description != value)
            {
                Settings.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
    }



    #region Condition types

    /// <summary>
    /// Rebuilt from the enum on every read.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> ConditionTypesList => EnumHelper.GetAllValuesAndDescriptions<FlowConditionTypes>();

    #endregion

    #region Condition type view model

    /// <summary>
    /// Rebuilds the view model of the route's condition type; the type None has none.
    /// </summary>
    private void RefreshConditionType()
    {
        // The as casts give null when the type object is not the expected class, and the child
        // then gets null settings.
        FlowConditionTypeVm = Settings.FlowConditionType switch
        {
            FlowConditionTypes.ExtractionField => new FlowConditionTypeFieldViewModel(this, Settings.FlowConditionTypeObject as Common.Settings.ActivityProcessTypeField),
            FlowConditionTypes.Script => new FlowConditionTypeScriptViewModel(this, Settings.FlowConditionTypeObject as Common.Settings.ActivityProcessTypeScript),
            _ => null
        };
    }

    public TreeViewItemViewModel FlowConditionTypeVm
    {
        get => _flowConditionTypeVm;
        set
        {
            _flowConditionTypeVm = value;
            // Raised even when the value is null, so the detail area clears when the type is None.
            OnPropertyChanged(nameof(FlowConditionTypeVm));
        }
    }
    #endregion

    #endregion
}
