/*
 * Picks the visual style of each rules flow diagram node from its view model type: condition,
 * ignore, completion, start or process. The checks run in that order and the first is-match
 * returns, so a node type deriving from another listed type must be tested before it. Anything
 * else gets the base StyleSelector result, which is null, leaving the default style.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors
{
    public class RulesflowNodeStyleSelector : StyleSelector
    {
        #region Properties

        public Style RuleConditionNodeStyle { get; set; }
        public Style RuleStartNodeStyle { get; set; }
        public Style RuleIgnoreNodeStyle { get; set; }
        public Style RuleProcessNodeStyle { get; set; }
        public Style RuleCompletionNodeStyle { get; set; }

        #endregion

        #region Public Methods

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is ViewModels.RuleViewModels.RuleFlow.RuleConditionNode)
                return RuleConditionNodeStyle;

            if (item is ViewModels.RuleViewModels.RuleFlow.RuleIgnoreNode)
                return RuleIgnoreNodeStyle;

            if (item is ViewModels.RuleViewModels.RuleFlow.RuleCompletionNode)
                return RuleCompletionNodeStyle;

            if (item is ViewModels.RuleViewModels.RuleFlow.RuleStartNode)
                return RuleStartNodeStyle;

            if (item is ViewModels.RuleViewModels.RuleFlow.RuleProcessNode)
                return RuleProcessNodeStyle;

            return base.SelectStyle(item, container);
        }

        #endregion
    }
}
