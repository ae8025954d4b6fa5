/*
 * Complex page-selection settings based on an extraction pattern. The constructor seeds the
 * pattern with one nested child pattern that has a new id and And matching.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;

[Serializable]
public class PageRemovalTypePattern : ActivityProcessTypePattern
{
    public PageRemovalTypePattern()
    {
        Pattern = new ExtractionPattern();
        (Pattern as ExtractionPattern)?.Patterns.Add(new ExtractionPattern()
        {
            Id = Guid.NewGuid(),
            MatchLogic = MatchLogic.And
        });
    }
}
