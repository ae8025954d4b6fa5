/*
 * Error-handling choices after rule matching; the explicit values 0 to 3 keep their numbers if
 * members are reordered.
 */
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    internal enum RuleMatchingErrorHandlingDecision
    {
        RunRulesflowCompletionError = 0,
        FinalizeApiProcessError = 1,
        FinalizeNoRuleError = 2,
        FinalizeWorkflowError = 3
    }

}
