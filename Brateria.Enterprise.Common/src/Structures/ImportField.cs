/*
 * Serializable name-value pair for an imported field; the constructor sets only Name and Value, so
 * MaterializeAsExtractionResult starts false.
 */
using System;


namespace Brateria.Enterprise.Common.Structures
{
    [Serializable()]
    public class ImportField
    {
        public ImportField(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool MaterializeAsExtractionResult { get; set; }
    }
}
