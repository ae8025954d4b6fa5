/*
 * Immutable records with value equality: a claim with its identifiers, token and expiry, and an
 * attempt pairing one claim with a flag.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList
{
  public sealed record SelectionListClaim(Guid InventoryId, long FolderId, long DocumentId, long Revision, Guid Token, Guid SessionId, long StepId, DateTime ExpiresAt);

  public sealed record SelectionListClaimAttempt(SelectionListClaim Claim, bool OthersProcessing);
}
