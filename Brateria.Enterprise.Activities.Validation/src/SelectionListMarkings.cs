/*
 * Holds the markings chosen for a document, with helpers to normalise them, check them against a
 * selection-list profile and pick the follow-up process step; a fixed list of deviation reasons
 * sits alongside.
 */
namespace Brateria.Enterprise.Activities.Validation.Settings;

/// <summary>The markings chosen for a document.</summary>
public sealed class SelectionListMarkings
{
    public bool Hotspot { get; set; }
    public string? HotspotCode { get; set; }
    /// <summary>Free-text explanation of the hotspot.</summary>
    public string? HotspotExplanation { get; set; }
    public bool LegalHold { get; set; }
    public string? LegalHoldExplanation { get; set; }
    public bool Doubt { get; set; }
    public bool Anonymize { get; set; }
    public bool Publication { get; set; }
    public string? PublicationCode { get; set; }

    /// <summary>
    /// Returns a new copy where codes and explanations belonging to an unset flag become null and
    /// explanations are trimmed; e.g. Hotspot false with code "H1" yields a null code. Codes
    /// themselves are not trimmed.
    /// </summary>
    public SelectionListMarkings Canonical() => new()
    {
        Hotspot = Hotspot, HotspotCode = Hotspot ? HotspotCode : null,
        HotspotExplanation = Hotspot ? HotspotExplanation?.Trim() : null,
        LegalHold = LegalHold,
        LegalHoldExplanation = LegalHold ? LegalHoldExplanation?.Trim() : null, Doubt = Doubt,
        Anonymize = Anonymize, Publication = Publication,
        PublicationCode = Publication ? PublicationCode : null
    };

    /// <summary>
    /// Throws InvalidOperationException on the first failed check; the 4000-character limit is
    /// applied to the untrimmed text, even for flags that are off.
    /// </summary>
    public void Validate(SelectionListValidationSettings profile)
    {
        if (HotspotExplanation?.Length > 4000 || LegalHoldExplanation?.Length > 4000)
            throw new InvalidOperationException("Een toelichting mag maximaal 4000 tekens bevatten.");
        if (Hotspot)
        {
            // The hotspot code must match exactly one profile entry; a duplicate code in the
            // profile makes SingleOrDefault throw.
            var code = profile.Hotspots.SingleOrDefault(x => x.Code == HotspotCode)
                       ?? throw new InvalidOperationException("Kies een geldige hotspot.");
            if (code.RequiresExplanation && string.IsNullOrWhiteSpace(HotspotExplanation))
                throw new InvalidOperationException("Geef een toelichting bij deze hotspot.");
        }
        // Publication only needs the code to exist in the profile; no explanation is required, and
        // a legal hold is not checked here at all.
        if (Publication && !profile.PublicationCategories.Any(x => x.Code == PublicationCode))
            throw new InvalidOperationException("Kies een geldige publicatiecategorie.");
    }

    /// <summary>Anonymization takes precedence; publication follows when anonymization
    /// does not apply.</summary>
    public string? NextStep(SelectionListValidationSettings profile) =>
        Anonymize && !string.IsNullOrEmpty(profile.AnonymizationProcessStepName) ? profile.AnonymizationProcessStepName :
        Publication && !string.IsNullOrEmpty(profile.PublicationProcessStepName) ? profile.PublicationProcessStepName : null;
}

/// <summary>Why the final valuation action departs from the suggestion.</summary>
public static class SelectionListDeviationReasons
{
    /// <summary>
    /// A fixed, read-only list kept in the order shown.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Catalogusregel mist",
        "Verzamelbak-type",
        "Verkeerd hoofdproces",
        "Slechte OCR",
        "Document bevat meerdere processen",
        "Overig"
    ];
}
