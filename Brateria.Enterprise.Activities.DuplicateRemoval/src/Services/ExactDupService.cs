/*
 * Normalizes the raw text with the default Soft OCR level, asks the repository for an earlier
 * document in the same dossier matching the normalized and raw text, and logs any hit. The
 * document is then inserted whether or not a match was found.
 */
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Activities.DuplicateRemoval.Helpers;
using Brateria.Enterprise.Repository.Repositories;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Services;

public sealed class ExactDupService(
	IExactMatchRepository repo,
	ILogger<ExactDupService> logger)
{
	public async Task CheckAndInsertAsync(long documentId,
		long dossierId, string rawText, CancellationToken ct = default)
	{
		var normalized = TextNormalizer.Normalize(rawText);

		var matchId = await repo.FindAsync(
			dossierId, normalized, rawText, ct);

		// A null or zero id both count as no match; any other id is logged as the matching
		// document.
		if (matchId is not null and not 0)
		{
			logger.LogInformation(
				"Exact duplicate detected (DocId={DocId}, Matches={MatchId})",
				documentId, matchId);
		}

		await repo.InsertAsync(
			documentId, dossierId,
			normalized, rawText, rawText.Length, ct);
	}
}
