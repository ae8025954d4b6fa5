/*
 * Log message keys: NoRuleIgnored plus four entries prefixed with Rule.
 */
namespace Brateria.Enterprise.Core.BaseConnectors
{
    public enum LogMessages
    {
        NoRuleIgnored,
        RuleIgnore,
        RuleDelete,
        RuleImport,
        RuleFinalize
    }


}
