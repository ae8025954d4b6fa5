/*
 * Pattern-based separation strategy whose constructor starts every instance with an
 * ExtractionPattern holding one nested pattern that uses And logic.
 */
using System;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;

namespace Brateria.Enterprise.Activities.Separation.Settings.SeparationType
{
    [Serializable]
    public class SeparationTypePattern : Brateria.Enterprise.Common.Settings.ActivityProcessTypePattern
    {
        public SeparationTypePattern()
        {
            // Guid.NewGuid gives each new instance's nested pattern its own id.
            Pattern = new ExtractionPattern();
            (Pattern as ExtractionPattern)?.Patterns.Add(new ExtractionPattern { Id = Guid.NewGuid(), MatchLogic = MatchLogic.And });
        }
    }
}
