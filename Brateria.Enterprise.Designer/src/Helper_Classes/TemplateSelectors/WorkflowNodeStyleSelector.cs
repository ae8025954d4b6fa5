/*
 * Picks the style for each workflow diagram node from its view model type. It tests condition,
 * completion, completion-error, import and activity nodes in that order, and the first match wins.
 * Activity nodes are split further by their IsError flag into the error style or the normal
 * activity style. Any other item gets the base StyleSelector result, which is null.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors
{
    public class WorkflowNodeStyleSelector : StyleSelector
    {
        #region Properties

        public Style ConditionNodeStyle { get; set; }
        public Style CompletionNodeStyle { get; set; }
        public Style CompletionErrorNodeStyle { get; set; }
        public Style ImportNodeStyle { get; set; }
        public Style EndNodeStyle { get; set; }
        public Style ActivityNodeStyle { get; set; }
        public Style ActivityErrorNodeStyle { get; set; }

        #endregion

        #region Public Methods

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is ViewModels.RuleViewModels.Workflow.ConditionNode)
                return ConditionNodeStyle;

            if (item is ViewModels.RuleViewModels.Workflow.CompletionNode)
                return CompletionNodeStyle;

            if (item is ViewModels.RuleViewModels.Workflow.CompletionErrorNode)
                return CompletionErrorNodeStyle;

            if (item is ViewModels.RuleViewModels.Workflow.ImportNode)
                return ImportNodeStyle;

            // The pattern binds the matched node, so IsError is read without a second cast.
            if (item is ViewModels.RuleViewModels.Workflow.ActivityNode activityNode)
                return activityNode.IsError ? ActivityErrorNodeStyle : ActivityNodeStyle;
            
            return base.SelectStyle(item, container);
        }

        #endregion
    }
}
