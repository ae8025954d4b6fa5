/*
 * A diagram node type with no members of its own; the activity and flow go straight to
 * RuleNodeBase.
 */
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow
{
    public class RuleConditionNode : RuleNodeBase
    {
        public RuleConditionNode(ActivityContainer activity, Rulesflow flow) : base(activity, flow)
        {
        }
    }
}
