using Brateria.Enterprise.Common.Enums;
using Brateria.Enterprise.Common.Extensions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.GuiHelpers;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Classification;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Extraction;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Intentions.Culture;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Remove;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.SortProcess;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.SoevMapper;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.StufReceiver;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ZoneSelect;
using Brateria.Enterprise.Designer.Views.RuleSettings.Control;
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
        /// Only hands the container and its rules flow to RuleNodeBase, so this node has no state
        /// or behaviour of its own. None of the add commands in RulesflowViewModel create this node
        /// type.
        /// </summary>
        public RuleStartNode(ActivityContainer activity, Rulesflow workflow) : base(activity, workflow) 
        {
            
        }
    }
}
