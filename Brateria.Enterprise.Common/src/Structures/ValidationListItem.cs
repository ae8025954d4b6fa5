namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// One entry of a validation list or combobox: the text shown and the value stored.
    /// </summary>
    public class ValidationListItem
    {
        /// <summary>
        /// For deserialization (validation settings are copied through JSON).
        /// </summary>
        public ValidationListItem()
        {
        }

        /// <summary>
        /// An item whose shown text is its value.
        /// </summary>
        public ValidationListItem(string value) : this(value, value)
        {
        }

        public ValidationListItem(string displayValue, string value)
        {
            DisplayValue = displayValue;
            Value = value;
        }

        public string DisplayValue { get; set; }

        public string Value { get; set; }
    }
}
