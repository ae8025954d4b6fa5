/*
 * Lists the duplicate removal modes, each with a Description attribute holding its human-readable
 * label.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Settings
{
	public enum DupRemovalTypes
	{
		[Description("Exact match in current process")]
		ExactMatchLocal,

		[Description("Exact match in specified group")]
		ExactMatchGroup,

		[Description("Exact match on text with cleanup in specified group")]
		ExactMatchTextGroup,

		[Description("Exact match on text with cleanup for common OCR mistakes")]
		ExactMatchOcr,

		/// <summary>
		/// The first four members take 0 to 3; this one is pinned to 6, so 4 and 5 have no member.
		/// </summary>
		[Description("Inventory — recalculate exact duplicates")]
		ExactMatchInventory = 6,
	}
}
