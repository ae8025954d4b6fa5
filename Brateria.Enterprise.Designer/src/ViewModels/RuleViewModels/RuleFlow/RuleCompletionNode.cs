/*
 * A diagram node type that adds nothing to RuleNodeBase and only passes the activity and flow
 * through.
 */
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow
{
    public class RuleCompletionNode : RuleNodeBase
    {
        public RuleCompletionNode(ActivityContainer activity, Rulesflow workflow) : base(activity, workflow)
        {
        }
    }
}
