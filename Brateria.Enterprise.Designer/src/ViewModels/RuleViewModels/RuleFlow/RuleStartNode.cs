/*
 * Defines the start node of a rulesflow diagram as a RuleNodeBase subclass that adds no members or
 * behaviour of its own.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow
{
    /// <summary>
    /// Used for starting node for every rulesflow
    /// </summary>
    public class RuleStartNode : RuleNodeBase
    {
        /// <summary>
        /// Passes the activity container and its owning rulesflow straight to RuleNodeBase; the
        /// body is empty, so all node setup happens in the base constructor.
        /// </summary>
        public RuleStartNode(ActivityContainer activity, Rulesflow workflow) : base(activity, workflow) 
        {
            
        }
    }
}
