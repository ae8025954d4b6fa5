namespace Brateria.Enterprise.Repository.Helpers;

/// <summary>
/// A lease grants one worker exclusive ownership for a bounded interval. Choose a duration
/// longer than the expected discovery catch-up period.
/// </summary>
public sealed record InventoryLeaseOptions {
    /// <summary>
    /// Each instance gets a new token; a "with" copy keeps the same one.
    /// </summary>
    public Guid Token { get; init; } = Guid.NewGuid();
    public required string Owner { get; init; }
    public TimeSpan Duration { get; init; } = TimeSpan.FromMinutes(5);

    public void Validate() {
        // Both bounds are inclusive, so exactly 5 seconds and 24 hours pass.
        if (Token == Guid.Empty || string.IsNullOrWhiteSpace(Owner) || Owner.Length > 256 ||
            Duration < TimeSpan.FromSeconds(5) || Duration > TimeSpan.FromHours(24))
            throw new ArgumentException("A lease needs a token, an owner of at most 256 characters and a duration of 5 seconds to 24 hours.");
    }
}
