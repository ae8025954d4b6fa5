/*
 * Plain holder for a key and value plus display and description text.
 */
namespace Brateria.Enterprise.Portal.Data
{
    public class FieldCollInfo
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public string DescriptionValue { get; set; }

    }
}
