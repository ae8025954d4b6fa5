/*
 * A node for Condition activities that exposes the activity's flow-condition settings directly.
 */
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow
{
    public class ConditionNode : ActivityNode
    {
        public ConditionNode(ActivityContainer activity, Core.Settings.Workflow workflow)
            : base(activity, workflow)
        {
        }
        /// <summary>
        /// Null when the activity's settings are not FlowConditionSettings.
        /// </summary>
        public FlowConditionSettings Settings
        {
            get { return Activity.ActivitySettings as FlowConditionSettings; }
        }
    }
}
