/*
 * The inventory mode has no members of its own and takes all its behaviour from
 * DupRemovalTypeBase.
 */
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes
{
	[Serializable]
	public sealed class DupRemovalTypeInventoryExactMatch : DupRemovalTypeBase
	{
	}
}
