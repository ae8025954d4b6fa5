/*
 * Separates batch fields from document fields; Batch is the zero default.
 */
namespace Brateria.Enterprise.Portal.Data.Shared.PagesViewModels
{
    public enum FieldTypes
    {
        Batch,
        Document
    }
}
