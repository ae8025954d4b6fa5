/*
 * Pairs a record id with result strings. The empty constructor starts a new list, while the other
 * keeps the caller's list, so edits to it are shared.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects;
public class SCResultRow
{
    public SCResultRow()
    {
        Results = new List<string>();
    }
    
    public SCResultRow(string recordId, List<string> results)
    {
        RecordId = recordId;
        Results = results;
    }

    public List<string> Results { get; set; }

    public string? RecordId { get; set; }
}
