using Brateria.Enterprise.Common;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common.ConfigurationMetadata;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Spacy
{
    /// <summary>
    /// One recognised entity with its position in the document text, its category and the model's
    /// confidence.
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// The text of the entity
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// The start index of the text in the document
        /// </summary>
        public int Start { get; set; }

        /// <summary>
        /// End index of the entity text in the document, paired with Start.
        /// </summary>
        public int End { get; set; }

        /// <summary>
        /// The category of the entity
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// The subcategory of the entity, if provided
        /// </summary>
        public string SubCategory { get; set; }

        /// <summary>
        /// Text analytics is probabilistic, representing the model’s confidence 
        /// that the text is actually the intended entity rather than a false positive.
        /// </summary>
        public double Confidence { get; set; }
    }


    /// <summary>
    /// Lighter entity form with only offsets and a label, and no text, subcategory or confidence.
    /// </summary>
    public class SmallEntity
    {
        public int Start { get; set; }
        public int End { get; set; }
        public string Label { get; set; }
    }

}
