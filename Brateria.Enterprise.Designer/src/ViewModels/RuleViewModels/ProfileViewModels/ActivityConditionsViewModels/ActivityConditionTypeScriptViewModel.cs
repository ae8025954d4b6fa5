/*
 * Decides whether a script condition's script class may be removed by counting how often
 * activities reference that class. References are summed over the workflow held by the parent
 * dialog and over every other workflow profile. Removal is allowed only when the total is at most
 * one.
 */
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ActivityConditionsViewModels
{
    public class ActivityConditionTypeScriptViewModel : ActivityProcessTypeScriptViewModel
    {
        public ActivityConditionTypeScriptViewModel(TreeViewItemViewModel parent, ActivityProcessTypeScript type)
            : base(parent, type, "ActivityConditions", "SampleActivityCondition")
        { }


        public override bool CanRemoveScript
        {
            get
            {
                // With no script class set there is nothing to remove, so removal is refused.
                if (string.IsNullOrWhiteSpace(this.Settings.ScriptClass))
                    return false;

                Core.Settings.Workflow wf = (this.Parent as DocumentTypesDialogViewModel).workflow;
                int refCntCurrentWF = 0, refCntOtherWfs = 0;
                //count refs in the current workflow
                if (wf == null)
                    return false;
                else
                {
                    foreach (var item in wf.Activities)
                    {
                        refCntCurrentWF += item.HasScriptCnt(this.Settings.ScriptClass);
                    }
                }

                //count refs in all other worflows
                foreach (Core.Settings.Workflow currentWf in ProfilesCollection.WorkflowProfiles.Where(p => !p.Id.Equals(wf.Id)))
                {
                    foreach (var item in currentWf.Activities)
                    {
                        refCntOtherWfs += item.HasScriptCnt(this.Settings.ScriptClass);
                    }
                    // Stops early once the other workflows alone hold two references, since the
                    // combined total can then only exceed one.
                    if (refCntOtherWfs > 1)
                        return false;//remove must not be allowd
                }

                //combine refs
                refCntCurrentWF += refCntOtherWfs;
                // Example: one reference in the current workflow and one in another workflow gives
                // 2, so removal is refused; a single reference gives 1 and the getter returns
                // true.
                if (refCntCurrentWF > 1)
                    return false;

                return true;
            }
        }

    }
}
