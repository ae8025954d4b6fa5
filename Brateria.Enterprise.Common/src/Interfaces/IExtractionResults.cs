using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// The field results of a document or batch.
/// </summary>
public interface IExtractionResults
{
    List<IExtractionResult> Results { get; set; }
}
