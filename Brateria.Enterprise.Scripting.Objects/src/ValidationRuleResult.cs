/*
 * Carries the outcome of a validation rule, which counts as valid until IsValid is set to false.
 */
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class ValidationRuleResult
    {
        public ValidationRuleResult()
        {
            IsValid = true;
        }

        public bool IsValid { get; set; }

        public string ErrorDescription { get; set; }
    }
}
