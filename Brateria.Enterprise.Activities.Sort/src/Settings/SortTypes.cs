/*
 * Value sources for a sort key; the integer values are persisted in XML, so member order matters.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Sort.Settings
{
    public enum SortTypes
    {
        [Description("Original filename")]
        FileName,
        DocumentType,
        ExtractionField,
        Origin
    }
}
