/*
 * Immutable records carry settings for loading workflow documents: flags that choose which related
 * data to include, and filters, batch size and ordering for selecting or claiming a batch.
 * Instances compare by property values, with collections compared by reference, and `with` copies
 * one while changing chosen properties.
 */
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Workflows;

public sealed record WorkflowDocumentIncludeOptions
{
  public bool IncludeDocument { get; init; }

  public bool IncludeCollection { get; init; }

  public bool IncludeProperties { get; init; }

  public bool IncludeExtractions { get; init; }

  public IReadOnlyCollection<string>? ExtractionFieldNames { get; init; }

  public bool IncludeDocumentType { get; init; }

  public bool IncludeDocumentSubType { get; init; }

  public bool IncludeProcessStep { get; init; }

  public bool IncludeDocumentFolder { get; init; }

  public bool IncludeInventorySource { get; init; }

  public bool IncludeParentDocument { get; init; }

  public bool IncludeExports { get; init; }

  public bool IncludeDossiers { get; init; }

  public bool IncludeStatusHistory { get; init; }

  /// <summary>
  /// AsNoTracking is the only option here that defaults to true; every include flag defaults to
  /// false.
  /// </summary>
  public bool AsNoTracking { get; init; } = true;

  /// <summary>
  /// None is one shared instance built from all defaults, so it still has AsNoTracking set; callers
  /// can only derive changed copies with `with`.
  /// </summary>
  public static WorkflowDocumentIncludeOptions None { get; } = new();
}

public sealed record WorkflowBatchRequest
{
  public long? ProcessStepId { get; init; }

  public string? ProcessStepName { get; init; }

  /// <summary>
  /// An empty request selects Ready documents, 100 per batch, smallest first.
  /// </summary>
  public DocumentState State { get; init; } = DocumentState.Ready;

  public int BatchSize { get; init; } = 100;

  public bool SmallestFirst { get; init; } = true;

  public IReadOnlyCollection<string>? FileExtensions { get; init; }

  public IReadOnlyCollection<long>? InventorySourceIds { get; init; }

  public IReadOnlyCollection<InventorySourceType>? SourceTypes { get; init; }
}

public sealed record WorkflowClaimRequest
{
  public long? ProcessStepId { get; init; }

  public string? ProcessStepName { get; init; }

  public DocumentState SourceState { get; init; } = DocumentState.Ready;

  /// <summary>
  /// By default, claiming moves documents from Ready to Processing.
  /// </summary>
  public DocumentState ClaimedState { get; init; } = DocumentState.Processing;

  public int BatchSize { get; init; } = 100;

  public bool SmallestFirst { get; init; } = true;

  public IReadOnlyCollection<string>? FileExtensions { get; init; }

  public IReadOnlyCollection<long>? InventorySourceIds { get; init; }

  public IReadOnlyCollection<InventorySourceType>? SourceTypes { get; init; }

  public string? ChangedBy { get; init; }

  public string? Note { get; init; }

  public int? StatsProcessId { get; init; }
}
