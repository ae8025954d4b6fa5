/*
 * Groups a list of entities with a string value and an OCR page.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Spacy
{
    public class SpacyDoc
    {
        public List<Entity> Entities { get; set; }
        public string Value { get; set; }
        public Common.Structures.OcrPage Page { get; set; }
    }
}
