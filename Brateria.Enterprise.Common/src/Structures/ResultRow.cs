/*
 * Adds a record identifier to the string result list inherited from BaseRow.
 */
namespace Brateria.Enterprise.Common.Structures
{
    public class ResultRow :  BaseRow
    {
        public string RecordId { get; set; }
    }
}
