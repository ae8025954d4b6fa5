/*
 * A diagram node type that only forwards its activity and flow to the RuleNodeBase constructor.
 */
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow
{
    public class RuleIgnoreNode : RuleNodeBase
    {
        public RuleIgnoreNode(ActivityContainer activity, Rulesflow workflow) : base(activity, workflow)
        {
        }
    }
}
