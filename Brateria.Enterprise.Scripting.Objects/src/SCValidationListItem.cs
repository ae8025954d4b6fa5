/*
 * Script wrapper around a ValidationListItem, held in an object-typed field and cast back to
 * ValidationListItem on each DisplayValue or Value access.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCValidationListItem
    {
        public object Item;

        /// <summary>
        /// Only a ValidationListItem is kept; any other object, or null, leaves Item null, and a
        /// later DisplayValue or Value access then throws NullReferenceException.
        /// </summary>
        public SCValidationListItem(object item)
        {
            this.Item = item as Brateria.Enterprise.Common.Structures.ValidationListItem;
        }

        public SCValidationListItem(string value)
        {
            this.Item = new Common.Structures.ValidationListItem(value);
        }

        public SCValidationListItem(string displayValue, string value)
        {
            this.Item = new Common.Structures.ValidationListItem(displayValue, value);
        }

        /// <summary>
        /// Reads and writes go straight to the wrapped item, so changes show in every holder of
        /// that same item.
        /// </summary>
        public string DisplayValue
        {
            get { return (this.Item as Brateria.Enterprise.Common.Structures.ValidationListItem).DisplayValue; }
            set { (this.Item as Brateria.Enterprise.Common.Structures.ValidationListItem).DisplayValue = value; }
        }

        public string Value
        {
            get { return (this.Item as Brateria.Enterprise.Common.Structures.ValidationListItem).Value; }
            set { (this.Item as Brateria.Enterprise.Common.Structures.ValidationListItem).Value = value; }

        }
    }
}
