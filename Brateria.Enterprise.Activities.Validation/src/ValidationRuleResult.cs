/*
 * Holds the outcome of one validation rule as a validity flag plus optional error text, and is
 * marked serializable.
 */
using System;

using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings {
    [Serializable]
    public class ValidationRuleResult : IValidationRuleResult {
        /// <summary>
        /// ErrDescription stays null with this constructor.
        /// </summary>
        public ValidationRuleResult(bool isValid) {
            this.IsValidAll = isValid;
        }

        public ValidationRuleResult(bool isValid, String errDescription) {
            this.IsValidAll = isValid;
            this.ErrDescription = errDescription;
        }

        public Boolean IsValidAll { get; set; }
        /// <summary>
        /// Neither constructor sets this, so it stays false until assigned.
        /// </summary>
        public Boolean IsValidAny { get; set; }
        public String ErrDescription { get; set; }
    }
}
