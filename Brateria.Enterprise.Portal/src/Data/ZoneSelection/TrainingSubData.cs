/*
 * Holds training sub-data as a JSON "entities" list, each entry giving a start index, end index
 * and entity name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection;

public class TrainingSubData
{
    [JsonPropertyName("entities")]
    public List<SubDataFormat> Entities { get; set; }
}

public class SubDataFormat
{
    public int IndexStart { get; set; }

    public int IndexEnd { get; set; }
    public string EntityName { get; set; }

}
