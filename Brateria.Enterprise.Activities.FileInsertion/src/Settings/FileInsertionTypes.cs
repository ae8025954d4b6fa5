/*
 * Three ways a file insertion is set: fixed, extraction field, or duplicate.
 */
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings
{
    public enum FileInsertionTypes
    {
        Fixed,
        ExtractionField,
        Duplicate,
    }
}
