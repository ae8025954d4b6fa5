/*
 * A node type for CompletionProcessed activities; it adds nothing to ActivityNode, so the type
 * alone sets it apart.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow
{
    public class CompletionNode : ActivityNode
    {
        public CompletionNode(ActivityContainer activity, Core.Settings.Workflow workflow)
            : base(activity, workflow)
        {
        }
    }
}
