/*
 * Record holding excluded values and optional Before and After values, both null by default; its
 * equality compares the Excluded array by reference, not by contents.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed record SelectionListQueuePosition(long[] Excluded, long? Before = null, long? After = null);
