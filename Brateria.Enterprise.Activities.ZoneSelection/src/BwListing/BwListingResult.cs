using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ZoneSelection.BwListing
{
    /// <summary>
    /// Black / white Listing results
    /// </summary>
    public class BwListingResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BwListingResult"/> class.
        /// </summary>
        public BwListingResult()
        {
        }

        /// <summary>
        /// Gets or sets the results.
        /// </summary>
        /// <value>
        /// The results.
        /// </value>
        public List<BwListResultItem> Results { get; set; } = new();
    }
}
