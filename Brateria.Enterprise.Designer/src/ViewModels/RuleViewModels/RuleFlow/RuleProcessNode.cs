/*
 * A diagram node type with no behaviour of its own; it hands its activity and flow to
 * RuleNodeBase.
 */
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow
{
    public class RuleProcessNode : RuleNodeBase
    {
        public RuleProcessNode(ActivityContainer activity, Rulesflow workflow) : base(activity, workflow)
        {
        }
    }
}
