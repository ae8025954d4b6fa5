/*
 * Turns completion settings, per-document overrides and the error outcome into a fixed set of
 * post-processing decisions for one mail: mark it read, delete it (permanently or not), or move it
 * to a target folder. A private constructor and private init setters ensure that only Create
 * builds a plan. The decisions come from a single FinalizeLogic value, so a plan never both moves
 * and deletes.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.BaseConnectors;

internal sealed class MailFinalizationPlan
{
	private MailFinalizationPlan()
	{
	}

	internal FinalizeLogic FinalizeLogic { get; private init; }

	internal bool ShouldSetRead { get; private init; }

	internal bool ShouldDelete { get; private init; }

	internal bool IsPermanentDelete { get; private init; }

	internal bool ShouldMove { get; private init; }

	internal bool CreateTargetFolderIfMissing { get; private init; }

	/// <summary>
	/// True when at least one action needs the message to be found on the server.
	/// </summary>
	internal bool NeedsMessageLookup => ShouldSetRead || ShouldDelete || ShouldMove;

	internal string TargetFolderPath { get; private init; }

	internal string TargetFolderKind { get; private init; }

	internal static MailFinalizationPlan Create(CompletionSettings completionSettings, IDocumentProcess docProcess, bool isError, Func<string, string> convertCustomPathSegment = null)
	{
		ArgumentNullException.ThrowIfNull(completionSettings);
		ArgumentNullException.ThrowIfNull(docProcess);

		// A finalization logic set on the document process overrides the account's mail setting.
		var finalizeLogic = docProcess.OverrideFinalizationLogic ?? completionSettings.FinalizeLogicMail;
		// For example, DeleteSuccessOnly with isError true gives false, so a failed mail is kept.
		var shouldDelete = finalizeLogic switch
		{
			FinalizeLogic.DeleteAlways or FinalizeLogic.PermDeleteAlways => true,
			FinalizeLogic.DeleteSuccessOnly or FinalizeLogic.PermDeleteSuccessOnly => !isError,
			_ => false
		};

		// Permanent deletion is reported only when a delete actually happens.
		var isPermanentDelete = shouldDelete &&
			finalizeLogic is FinalizeLogic.PermDeleteAlways or FinalizeLogic.PermDeleteSuccessOnly;
		var shouldMove = finalizeLogic is FinalizeLogic.MoveToMailFolder;
		var targetFolderPath = shouldMove
			? ResolveTargetFolderPath(completionSettings, docProcess, isError, convertCustomPathSegment)
			: null;

		return new MailFinalizationPlan
		{
			FinalizeLogic = finalizeLogic,
			ShouldSetRead = completionSettings.SetAsRead,
			ShouldDelete = shouldDelete,
			IsPermanentDelete = isPermanentDelete,
			ShouldMove = shouldMove,
			CreateTargetFolderIfMissing = completionSettings.IsMailFolderCustom,
			TargetFolderKind = isError ? "error" : "processed",
			TargetFolderPath = targetFolderPath
		};
	}

	/// <summary>
	/// Order of choice: the error override for failures, the processed override for successes, the
	/// configured path as-is when it is not custom, and otherwise the custom path rebuilt segment
	/// by segment. Without overrides, errors and successes get the same path.
	/// </summary>
	private static string ResolveTargetFolderPath(CompletionSettings completionSettings, IDocumentProcess docProcess, bool isError, Func<string, string> convertCustomPathSegment)
	{
		if (isError && !string.IsNullOrWhiteSpace(docProcess.OverrideMailTargetFolderErrorPath))
		{
			return docProcess.OverrideMailTargetFolderErrorPath;
		}

		if (!isError && !string.IsNullOrWhiteSpace(docProcess.OverrideMailTargetFolderProcessedPath))
		{
			return docProcess.OverrideMailTargetFolderProcessedPath;
		}

		if (!completionSettings.IsMailFolderCustom)
		{
			return completionSettings.MailFolderTargetPath;
		}

		// Empty segments are dropped: a path written as Archive, two slashes, Done and a trailing
		// slash splits into Archive and Done. Each segment goes through the converter, a null
		// converter or null result keeps the segment, and the parts are joined with single
		// slashes.
		string[] originalSegments = completionSettings.MailFolderTargetPath.Split(["/"], StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < originalSegments.Length; i++)
		{
			originalSegments[i] = convertCustomPathSegment?.Invoke(originalSegments[i]) ?? originalSegments[i];
		}

		return string.Join("/", originalSegments);
	}
}
