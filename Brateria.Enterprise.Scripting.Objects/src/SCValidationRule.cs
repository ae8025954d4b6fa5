/*
 * Exposes a validation rule to scripts: identity properties read through ValidationRule, and
 * Execute unwraps the script document, field and process before delegating.
 */
using System;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCValidationRule
    {
        internal IValidationRule ValidationRule;

        public string Name => this.ValidationRule.Name;

        public Guid Id => this.ValidationRule.Id;

        public string Description => this.ValidationRule.Description;

        public ValidationRuleTypes ValidationRuleType => this.ValidationRule.ValidationRuleType;

        /// <summary>
        /// Runs without cancellation, sends progress to a new Progress with no handler attached,
        /// and tags the call as SrcApplications.Other; doc, field and batch must be non-null.
        /// </summary>
        public IValidationRuleResult Execute(SCDocument doc, SCExtractionResult field, SCProcess batch)
        {
            return this.ValidationRule.Execute(doc.Document, field.ExtractionResult, 0, new Progress<ProgressMessage>(), CancellationToken.None, SrcApplications.Other, batch.DocProcess, null);
        }
    }
}
