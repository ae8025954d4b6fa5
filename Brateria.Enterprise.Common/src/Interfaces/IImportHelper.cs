using System.Threading;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Browses an export destination; the token cancels a browse in progress.
/// </summary>
public interface IImportHelper
{
    CancellationToken CancellationToken { get; set; }
}
