// Stand-in for Azure.AI.TextAnalytics: the entity types RecognizeEntities returns.
using System.Collections.ObjectModel;

namespace Azure.AI.TextAnalytics
{
    /// <summary>
    /// Unlike the library's EntityCategory, this one has no predefined categories such as Person,
    /// no == or != operators and no implicit conversion from string, so categories are compared
    /// only with Equals.
    /// </summary>
    public readonly struct EntityCategory : IEquatable<EntityCategory>
    {
        private readonly string _value;

        public EntityCategory(string value)
        {
            _value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public bool Equals(EntityCategory other) => string.Equals(_value, other._value, StringComparison.InvariantCultureIgnoreCase);

        public override bool Equals(object obj) => obj is EntityCategory other && Equals(other);

        public override int GetHashCode() => _value?.GetHashCode() ?? 0;

        public override string ToString() => _value;
    }

    public readonly struct CategorizedEntity
    {
        internal CategorizedEntity(string text, EntityCategory category, string subCategory, double confidenceScore, int offset, int length)
        {
            Text = text;
            Category = category;
            SubCategory = subCategory;
            ConfidenceScore = confidenceScore;
            Offset = offset;
            Length = length;
        }

        public string Text { get; }

        public EntityCategory Category { get; }

        public string SubCategory { get; }

        public double ConfidenceScore { get; }

        public int Offset { get; }

        public int Length { get; }
    }

    public class CategorizedEntityCollection : ReadOnlyCollection<CategorizedEntity>
    {
        internal CategorizedEntityCollection(IList<CategorizedEntity> entities) : base(entities)
        {
        }
    }
}
