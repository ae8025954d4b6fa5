using System.Threading;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ZoneSelection.BwListing
{
    /// <summary>
    /// Black / white Listing parameters
    /// </summary>
    public class BwListingParameters
    {
        /// <summary>
        /// Gets or sets the document process.
        /// </summary>
        /// <value>
        /// The document process.
        /// </value>
        public IDocumentProcess DocProcess { get; set; }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public Settings.ZoneSelectionSettings Settings { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is origin dossier manager.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is origin dossier manager; otherwise, <c>false</c>.
        /// </value>
        public bool IsOriginDossierManager { get; set; }

        /// <summary>
        /// Gets or sets the documents.
        /// </summary>
        /// <value>
        /// The documents.
        /// </value>
        public List<WorkflowDocument> Documents { get; set; }

        /// <summary>
        /// Gets or sets the cancellation token.
        /// </summary>
        /// <value>
        /// The cancellation token.
        /// </value>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets or sets the progress callback.
        /// </summary>
        /// <value>
        /// The progress callback.
        /// </value>
        public Action<int> ProgressCallback { get; set; }
    }
}
