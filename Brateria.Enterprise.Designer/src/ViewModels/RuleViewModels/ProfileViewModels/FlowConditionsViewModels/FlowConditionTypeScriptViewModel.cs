/*
 * Script view model for a flow-condition route, using the FlowConditions script folder and
 * SampleFlowCondition as the template. It allows removal only when the selected script is used at
 * most once across the route's own workflow and all other workflow profiles.
 */
using System;
using System.Linq;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FlowConditionsViewModels;

public class FlowConditionTypeScriptViewModel : ActivityProcessTypeScriptViewModel
{
    #region Constructors
    public FlowConditionTypeScriptViewModel(TreeViewItemViewModel parent, ActivityProcessTypeScript type) : base(parent, type, "FlowConditions", "SampleFlowCondition")
    {
    }
    #endregion
    #region Properties

    public override bool CanRemoveScript
    {
        get
        {
            if (String.IsNullOrWhiteSpace(Settings.ScriptClass)) return false;
            // The parent must be a FlowConditionRouteViewModel, and removal is refused when it has
            // no workflow.
            var wf = (Parent as FlowConditionRouteViewModel).Workflow;
            var cnt = 0;
            if (wf == null) return false;
            foreach (var item in wf.Activities)
            {
                // The route's own use of the script is counted here, so a count of 1 means only
                // this route uses it.
                cnt += item.HasScriptCnt(Settings.ScriptClass);
            }

            foreach (Core.Settings.Workflow profile in Core.Settings.ProfilesCollection.WorkflowProfiles.Where(p => !p.Id.Equals(wf.Id)))
            {
                foreach (var item in profile.Activities)
                {
                    cnt += item.HasScriptCnt(Settings.ScriptClass);
                }
                // The loop stops once a second use is found. Example: one use in this workflow and
                // one in another gives 2, so removal is refused.
                if (cnt > 1) return false;
            }

            // if count less than 2, script is not used elswhere and is removable
            return !(cnt > 1);
        }
    }

    #endregion
}
