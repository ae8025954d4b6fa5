/*
 * Holds the value entered for one inventory query parameter, with separate storage for a single
 * state, a process step id, lists of states, ids or label ids, and free text. The numeric value
 * has no storage of its own and is read from and written to TextValue.
 */
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Repository.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brateria.Enterprise.Portal.Pages
{
    public class InventoryQueryParameterInput
    {
        public DocumentState? StateValue { get; set; } = DocumentState.Ready;

        internal bool InvalidNumber { get; set; }

        internal long? NumberValue
        {
            // Parses with invariant culture. Null, empty or non-integer text, or text outside the
            // long range, yields null; for example "12a" gives null.
            get => long.TryParse(TextValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
            // Setting null clears TextValue.
            set => TextValue = value?.ToString(CultureInfo.InvariantCulture);
        }

        public long? ProcessStepIdValue { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public InventoryQueryParameterKind Kind { get; set; }
        public InventoryQueryListKind ListKind { get; set; }
        public List<DocumentState> StateValues { get; set; } = new();
        public List<long> IdValues { get; set; } = new();
        public List<Guid> LabelIds { get; set; } = new();
        public bool AllowNull { get; set; }
        public string? TextValue { get; set; }
    }
}
