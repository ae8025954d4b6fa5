/*
 * Records the confirmed outcome for one document revision, identified by ConfirmationId and linked
 * to its input through DocumentId and Revision. The class, subclass, rule and outcome fields are
 * optional, while MdtoJson and ConfirmedBy are non-nullable.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// The confirmed outcome of one validation input revision.
/// </summary>
public class SelectionListValidationResult
{
    public Guid ConfirmationId { get; set; }
    public long DocumentId { get; set; }
    public long Revision { get; set; }
    public string? ClassKey { get; set; }
    public string? SubclassKey { get; set; }
    public string? ValuationRuleId { get; set; }
    public string? OtherOutcomeCode { get; set; }
    public string? OutcomeExplanation { get; set; }
    public string MdtoJson { get; set; } = string.Empty;
    public string ConfirmedBy { get; set; } = string.Empty;
    public DateTime ConfirmedAt { get; set; }

    // Navigation properties
    public SelectionListValidationInput Input { get; set; } = null!;
}
