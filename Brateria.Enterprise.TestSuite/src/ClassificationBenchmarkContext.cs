/*
 * Bundles into one positional record the workflow, its classification and doc-review activities
 * with their settings, a content-match locator, the catalog path and labels, the documents, the
 * dataset audit and the reference manifest.
 */
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Record equality compares each component through its own Equals, so contexts sharing different
/// list instances are unequal.
/// </summary>
public sealed record ClassificationBenchmarkContext( Workflow Workflow, IActivityContainer ClassificationActivity, ClassificationSettings ClassificationSettings, IActivityContainer DocReviewActivity, DocReviewSettings DocReviewSettings, ContentMatchLocator ContentMatchLocator, string CatalogPath, IReadOnlyList< string > CatalogLabels, IReadOnlyList< BenchmarkDatasetDocument > Documents, BenchmarkDatasetAudit DatasetAudit, ClassificationBenchmarkReferenceManifest ReferenceManifest );
