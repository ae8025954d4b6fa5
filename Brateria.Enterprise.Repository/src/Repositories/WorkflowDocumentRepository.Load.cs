/*
 * Reads workflow documents without changing their state. LoadBatchAsync picks a step's next batch
 * by state, extension, source and type filters, and LoadByIdsAsync fetches given documents. Both
 * query the repository's _db context, shape the query with ApplyIncludes, and fall back to
 * WorkflowDocumentIncludeOptions.None when no include options are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Repositories;

public sealed partial class WorkflowDocumentRepository
{
	/// <summary>
	/// Reads the documents of the step and state without claiming them, in the order a claim would
	/// take them. A step name that does not resolve gives an empty list.
	/// </summary>
	public async Task<IReadOnlyList<Document>> LoadBatchAsync(
		WorkflowBatchRequest request,
		WorkflowDocumentIncludeOptions? includeOptions = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		// A null result from ResolveProcessStepIdAsync ends the read before any document query
		// runs.
		var processStepId = await ResolveProcessStepIdAsync(request.ProcessStepId, request.ProcessStepName, cancellationToken);
		if (!processStepId.HasValue)
		{
			return Array.Empty<Document>();
		}

		var batchSize = ValidateBatchSize(request.BatchSize);
		// Extensions are lowercased here and the column is lowercased in the query, so "PDF" and
		// "pdf" match alike.
		var extensions = NormalizeExtensions(request.FileExtensions).Select(extension => extension.ToLowerInvariant()).ToArray();
		// An empty source-id or source-type list becomes null, which means no filter instead of
		// matching nothing.
		var sourceIds = request.InventorySourceIds is { Count: > 0 } ? request.InventorySourceIds.ToArray() : null;
		var sourceTypes = request.SourceTypes is { Count: > 0 } ? request.SourceTypes.ToArray() : null;

		var query = ApplyIncludes(_db.Documents, includeOptions ?? WorkflowDocumentIncludeOptions.None)
			.Where(document => document.ProcessStepId == processStepId.Value && document.State == request.State);
		if (extensions.Length > 0)
		{
			query = query.Where(document => extensions.Contains(document.Extension!.ToLower()));
		}

		if (sourceIds is not null)
		{
			query = query.Where(document => sourceIds.Contains(document.InventorySourceId));
		}

		if (sourceTypes is not null)
		{
			// SourceType is reached through the InventorySource navigation, which EF Core
			// translates into a join.
			query = query.Where(document => sourceTypes.Contains(document.InventorySource!.SourceType));
		}

		// Id is the second sort key under smallest-first, so documents of equal size come out in a
		// fixed order.
		var ordered = request.SmallestFirst
			? query.OrderBy(document => document.FileSize).ThenBy(document => document.Id)
			: query.OrderBy(document => document.Id);

		// Take applies after the ordering, so the batch is the first batchSize documents in that
		// order.
		return await ordered.Take(batchSize).ToListAsync(cancellationToken);
	}

	/// <summary>
	/// Documents with these ids in id order; ids without a document are left out.
	/// </summary>
	public async Task<IReadOnlyList<Document>> LoadByIdsAsync(
		IReadOnlyCollection<long> documentIds,
		WorkflowDocumentIncludeOptions? includeOptions = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(documentIds);

		// Duplicate ids are removed first, and an empty list returns without a query.
		var ids = documentIds.Distinct().ToArray();
		if (ids.Length == 0)
		{
			return Array.Empty<Document>();
		}

		// Results follow id order, not the order the ids were passed in. For example, [9, 3, 9]
		// gives document 3, then 9.
		return await ApplyIncludes(_db.Documents, includeOptions ?? WorkflowDocumentIncludeOptions.None)
			.Where(document => ids.Contains(document.Id))
			.OrderBy(document => document.Id)
			.ToListAsync(cancellationToken);
	}
}
