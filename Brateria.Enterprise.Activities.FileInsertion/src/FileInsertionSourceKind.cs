/*
 * Two kinds of source for a file insertion: fixed configuration or extraction field.
 */
namespace Brateria.Enterprise.Activities.FileInsertion
{
    enum FileInsertionSourceKind
    {
        FixedConfiguration,
        ExtractionField,
    }
}
