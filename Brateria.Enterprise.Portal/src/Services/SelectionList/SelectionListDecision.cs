/*
 * Mutable holder recording one selection-list decision and its justification; markings and
 * conditions start as empty instances, while every string property stays null until assigned.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Validation.Settings;

namespace Brateria.Enterprise.Portal.Services.SelectionList
{
    public sealed class SelectionListDecision
    {
        public string ClassKey { get; set; }

        public string SubclassKey { get; set; }

        public SelectionListMarkings Markings { get; set; } = new SelectionListMarkings();

        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive, so keys "A" and "a" count as distinct
        /// entries.
        /// </summary>
        public Dictionary<string, bool> Conditions { get; set; } = new Dictionary<string, bool>(StringComparer.Ordinal);

        public string ValuationRuleId { get; set; }

        public string OtherOutcomeCode { get; set; }

        public string Explanation { get; set; }

        public string DeviationReason { get; set; }
    }
}
