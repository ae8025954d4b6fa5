/*
 * Checks, before a benchmark run starts, that a test-suite definition describes a runnable
 * classification benchmark, and gathers everything the run needs into a
 * ClassificationBenchmarkContext. Validate resolves the workflow, the classification and DocReview
 * activities and their settings. It then requires a single Content Match locator and cross-checks
 * the catalog labels against the profile's document types, the per-type thresholds and the dataset
 * folders. ValidateLabelSets, ReadDataset and ValidateDocumentCapacity are public and are called
 * by Validate in that order. Failures are raised as exceptions whose messages name the offending
 * item. Validate also rewrites the definition's per-type threshold dictionary so its keys use
 * catalog casing.
 */
using System.Security.Cryptography;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Classification.Settings.ClassificationType;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ContentMatching;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.TestSuite;

public static class ClassificationBenchmarkPreflight
{
    /// <summary>
    /// The checks run in a fixed order: configuration is checked first, then the catalog file is
    /// read, and only then is every dataset document hashed. The context is returned only when
    /// every step passes.
    /// </summary>
    public static ClassificationBenchmarkContext Validate(TestSuiteDefinition definition)
    {
        // The definition's own validation runs before the mode check, so a malformed definition is
        // reported even when it is not a benchmark.
        definition.Validate();
        if (definition.Mode != TestSuiteMode.ClassificationBenchmark)
        {
            throw new InvalidOperationException("This suite is not a classification benchmark.");
        }

        var workflow = ResolveWorkflow(definition);
        // The activity ids come from the flow selection. ResolveActivity checks both that the
        // activity is in the workflow and that it has the expected type.
        var classificationActivity = ResolveActivity(
            workflow,
            definition.Flow.ClassificationActivityId,
            ActivityTypes.Classification,
            "classification");
        // Settings stored on the activity itself win. The stored profile is looked up by
        // ActivitySettingsId only when those settings are absent or of another type.
        var classification = classificationActivity.ActivitySettings
            as ClassificationSettings
            ?? ResolveProfile<ClassificationSettings>(
                ProfilesCollection.ClassificationSettingsProfiles,
                classificationActivity.ActivitySettingsId,
                "classification");
        var docReviewActivity = ResolveActivity(
            workflow,
            definition.Flow.DocReviewActivityId,
            ActivityTypes.DocReview,
            "DocReview");
        // This runs before the DocReview settings are resolved, so an excluded or unknown start
        // activity is reported even if that lookup would also fail.
        EnsureFlowSelectionIsExecutable(definition, workflow, classificationActivity, docReviewActivity);
        var docReview = docReviewActivity.ActivitySettings
            as DocReviewSettings
            ?? ResolveProfile<DocReviewSettings>(
                ProfilesCollection.DocReviewSettingsProfiles,
                docReviewActivity.ActivitySettingsId,
                "DocReview");

        // Flatten walks the whole pattern tree. Classifier patterns whose locator is a
        // ContentMatchLocator are kept and deduplicated by locator Id, so one locator reused by
        // several patterns counts once. Example: two patterns sharing locator A plus one using
        // locator B give a count of 2, which fails.
        var locators = classification.Patterns
            .SelectMany(Flatten)
            .Where(pattern => pattern.ClassificationType
                              == ClassificationTypes.Classifier)
            .Select(pattern => pattern.ClassificationTypeObject)
            .OfType<ClassificationTypeClassifier>()
            .Select(type => type.Locator)
            .OfType<ContentMatchLocator>()
            .DistinctBy(locator => locator.Id)
            .ToArray();
        if (locators.Length != 1)
        {
            throw new InvalidOperationException(
                "The selected classification profile must use exactly one "
                + $"ContentMatchLocator; found {locators.Length}.");
        }

        var locator = locators[0];
        // Only the LexicalOnly variant rejects classifier patterns whose locator is not a
        // ContentMatchLocator.
        if (definition.Benchmark.RuntimeVariants.Contains(BenchmarkRuntimeVariant.LexicalOnly))
        {
            var externalClassifiers = classification.Patterns.SelectMany(Flatten)
                .Where(pattern => pattern.ClassificationType
                                  == ClassificationTypes.Classifier)
                .Select(pattern => pattern.ClassificationTypeObject)
                .OfType<ClassificationTypeClassifier>()
                .Where(type => type.Locator is not ContentMatchLocator).ToArray();
            if (externalClassifiers.Length != 0)
            {
                throw new InvalidOperationException(
                    "LexicalOnly cannot run a classification profile containing another "
                    + "classifier locator (including BERT). Use a pure Content Match profile "
                    + "or run ConfiguredContentMatch only.");
            }
        }
        // The DocReview profile must reference the classification profile, either through a
        // group's ClassificationSettingsId or through a group whose own Id equals the profile Id.
        if (!docReview.TypeGroups.Any(group => group.ClassificationSettingsId
                                               == classification.Id || group.Id == classification.Id))
        {
            throw new InvalidOperationException(
                $"DocReview profile '{docReview.Name}' does not contain classification "
                + $"group '{classification.Name}' ({classification.Id:D}).");
        }

        // The catalog path is resolved against the locator's project. When resolution yields null,
        // the error message shows the raw configured path instead.
        var catalogPath = ProjectsCollection.ParseRelativePath(locator.CatalogPath, locator.ProjectId);
        if (string.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath))
        {
            throw new InvalidOperationException(
                $"Content Match catalog not found: '{catalogPath ?? locator.CatalogPath}'.");
        }

        // The catalog item ids are the labels used from here on for thresholds, dataset folders
        // and the reference manifest.
        var catalog = LocalCatalog.ReadDefinitions(catalogPath);
        var catalogLabels = catalog.Select(item => item.Id).ToArray();
        // Profile labels with the empty "Unclassified" placeholder removed.
        var classificationLabels = classification.DocumentTypesAll
            .Where(type => !IsUnclassified(type))
            .Select(type => type.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray();
        // Fails with a precise reason when a catalog id is not a profile
        // DocumentType.Name (instead of an opaque downstream failure).
        ValidateLabelSets(catalogLabels, classificationLabels, classification.Name);
        // Each threshold key must match a catalog id, ignoring case. An empty threshold dictionary
        // passes.
        ValidateThresholdLabels(definition.Benchmark.Thresholds.PerTypeThresholds.Keys, catalogLabels);
        // The keys are rebuilt with the catalog's exact casing; for example "invoice" becomes
        // "Invoice" when the catalog holds "Invoice". First cannot fail because every key was just
        // checked. The case-ambiguity checks on both sides keep ToDictionary from seeing the same
        // canonical key twice.
        definition.Benchmark.Thresholds.PerTypeThresholds =
            definition.Benchmark.Thresholds.PerTypeThresholds.ToDictionary(
                item => catalogLabels.First(label => label.Equals(item.Key, StringComparison.OrdinalIgnoreCase)),
                item => item.Value,
                StringComparer.OrdinalIgnoreCase);
        // Only the ConfiguredContentMatch variant requires the locator's own validation to pass
        // and its endpoints to be loopback.
        if (definition.Benchmark.RuntimeVariants.Contains(
                BenchmarkRuntimeVariant.ConfiguredContentMatch))
        {
            // Only Error-weight results count. Blank messages are dropped and duplicates removed,
            // then the rest are joined with " | " into one message.
            var localErrors = locator.Validate()
                .Where(result => result.Weight == ValidateResult.Weights.Error)
                .Select(result => result.ErrString)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (localErrors.Length != 0)
            {
                throw new InvalidOperationException(
                    "The configured Content Match locator is not production-ready: "
                    + string.Join(" | ", localErrors));
            }

            ValidateLocalOnly(locator);
        }
        // The manifest may be null. When present, its labels are checked against the catalog, and
        // its required documents limit the dataset to exactly those files.
        var reference = ClassificationBenchmarkReferenceManifest.Load(definition.Benchmark);
        reference?.ValidateLabels(catalogLabels);
        var (documents, audit) = ReadDataset(
            definition.Source, catalogLabels, classificationLabels, reference?.RequiredDocuments);
        // The capacity check uses the number of documents loaded, which may be lower than the
        // folder contents when a manifest selects a subset.
        ValidateDocumentCapacity(definition.Benchmark, documents.Count);
        return new ClassificationBenchmarkContext(
            workflow,
            classificationActivity,
            classification,
            docReviewActivity,
            docReview,
            locator,
            catalogPath,
            catalogLabels,
            documents,
            audit,
            reference);
    }

    /// <summary>
    /// incoming = InitialBatchSize + (Cycles - 1) * SubsequentBatchSize, and required = incoming +
    /// ProbeSize. Example: initial 20, cycles 3, subsequent 10, probe 15 gives 40 incoming and 55
    /// required, so 54 available documents fail. The checked arithmetic throws OverflowException
    /// instead of wrapping.
    /// </summary>
    public static void ValidateDocumentCapacity(
        ClassificationBenchmarkDefinition benchmark,
        int availableDocumentCount)
    {
        ArgumentNullException.ThrowIfNull(benchmark);
        var incoming = checked(
            benchmark.InitialBatchSize
            + ((benchmark.Cycles - 1) * benchmark.SubsequentBatchSize));
        var required = checked(incoming + benchmark.ProbeSize);
        if (availableDocumentCount < required)
        {
            throw new InvalidOperationException(
                "Insufficient source documents for disjoint benchmark streams: "
                + $"{incoming} incoming + {benchmark.ProbeSize} probe = {required} required, "
                + $"{availableDocumentCount} available before OCR duplicate removal.");
        }
    }

    /// <summary>
    /// A non-empty WorkflowId is tried first. If it is empty or not found, a case-insensitive name
    /// match is used; a blank name matches nothing. A missing profile collection is treated as
    /// empty.
    /// </summary>
    private static Workflow ResolveWorkflow(TestSuiteDefinition definition)
    {
        var workflows = ProfilesCollection.WorkflowProfiles?.OfType<Workflow>().ToArray()
                        ?? Array.Empty<Workflow>();
        var selected = definition.WorkflowId == Guid.Empty
            ? null
            : workflows.FirstOrDefault(item => item.Id == definition.WorkflowId);
        selected ??= workflows.FirstOrDefault(item =>
            !string.IsNullOrWhiteSpace(definition.WorkflowName)
            && string.Equals(item.Name, definition.WorkflowName, StringComparison.OrdinalIgnoreCase));
        return selected ?? throw new InvalidOperationException(
            "Stored workflow does not exist in this configuration.");
    }

    /// <summary>
    /// The description argument is used only in error messages. An activity that is found but has
    /// another type is rejected.
    /// </summary>
    private static IActivityContainer ResolveActivity(
        Workflow workflow,
        Guid id,
        ActivityTypes expectedType,
        string description)
    {
        var activity = workflow.Activities.FirstOrDefault(item => item.Id == id)
                       ?? throw new InvalidOperationException(
                           $"Selected {description} activity '{id:D}' is not in workflow '{workflow.Name}'.");
        if (activity.ActivityType != expectedType)
        {
            throw new InvalidOperationException(
                $"Selected {description} activity '{activity.Name}' is "
                + $"{activity.ActivityType}, expected {expectedType}.");
        }

        return activity;
    }

    /// <summary>
    /// Returns the first profile of type T with the given id. It throws when the collection is null
    /// or holds no match.
    /// </summary>
    private static T ResolveProfile<T>(
        IEnumerable<SettingsProfile>? profiles,
        Guid id,
        string description)
        where T : SettingsProfile
        => profiles?.OfType<T>().FirstOrDefault(profile => profile.Id == id)
           ?? throw new InvalidOperationException(
               $"Selected {description} profile '{id:D}' is unavailable.");

    /// <summary>
    /// The start activity is checked only when one is set (a non-empty Guid). Both required
    /// activities must not be excluded.
    /// </summary>
    private static void EnsureFlowSelectionIsExecutable(
        TestSuiteDefinition definition,
        Workflow workflow,
        IActivityContainer classification,
        IActivityContainer docReview)
    {
        if (definition.Flow.StartActivityId != Guid.Empty
            && workflow.Activities.All(item => item.Id != definition.Flow.StartActivityId))
        {
            throw new InvalidOperationException(
                $"Start activity '{definition.Flow.StartActivityId:D}' is not in "
                + $"workflow '{workflow.Name}'.");
        }

        foreach (var activity in new[] { classification, docReview })
        {
            // An activity counts as excluded by its id, or by a name equal to its Name ignoring
            // case. Blank names in the exclusion list are ignored.
            var excluded = definition.Flow.ExcludedActivityIds.Contains(activity.Id)
                || definition.Flow.ExcludedActivityNames.Any(name =>
                    !string.IsNullOrWhiteSpace(name)
                    && string.Equals(name, activity.Name, StringComparison.OrdinalIgnoreCase));
            if (excluded)
            {
                throw new InvalidOperationException(
                    "Required benchmark activity "
                    + $"'{activity.Name}' cannot also be excluded.");
            }
        }
    }

    /// <summary>
    /// Proves that the Content Match catalog contains at least one label and
    /// that every catalog label is selectable by the exact classification
    /// profile. A mismatch is reported with the offending label and the
    /// available profile labels, instead of failing later, and never touches
    /// an external service.
    /// Profile labels that do not appear in the catalog are legal; catalog
    /// labels that the profile cannot select are not.
    /// </summary>
    public static void ValidateLabelSets(
        IReadOnlyList<string> catalogLabels,
        IReadOnlyList<string> classificationLabels,
        string classificationProfileName = "selected profile")
    {
        // An empty catalog is rejected first, so every later check works on a non-empty catalog.
        if (catalogLabels.Count == 0)
        {
            throw new InvalidOperationException(
                "The Content Match catalog is missing or contains no 'processen' labels.");
        }

        // Labels that differ only by case are rejected in both sets, because the lookups below
        // ignore case and would otherwise merge them silently.
        EnsureNoCaseAmbiguity(catalogLabels, "catalog");
        EnsureNoCaseAmbiguity(classificationLabels, "classification profile");

        // Profile labels missing from the catalog are not collected; only the catalog-to-profile
        // direction is checked.
        var profileByLabel = classificationLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unselectable = catalogLabels.Where(catalogLabel => !profileByLabel.Contains(catalogLabel))
            .ToArray();
        // One unselectable label gets a singular message; several are listed together. Both
        // messages include the full profile label list.
        if (unselectable.Length == 1)
        {
            throw new InvalidOperationException(
                $"Catalog label '{unselectable[0]}' is not a DocumentType.Name in classification profile "
                + $"'{classificationProfileName}'. Available profile labels: "
                + $"[{string.Join(", ", classificationLabels)}].");
        }

        if (unselectable.Length > 1)
        {
            throw new InvalidOperationException(
                $"Catalog labels [{string.Join(", ", unselectable)}] are not DocumentType.Name values "
                + $"in classification profile '{classificationProfileName}'. Available profile labels: "
                + $"[{string.Join(", ", classificationLabels)}].");
        }
    }

    /// <summary>
    /// Rejects case-ambiguous threshold keys, then reports only the first key that is not a catalog
    /// id, ignoring case.
    /// </summary>
    private static void ValidateThresholdLabels(
        IEnumerable<string> thresholdLabels,
        IReadOnlyList<string> catalogLabels)
    {
        var labels = thresholdLabels.ToArray();
        EnsureNoCaseAmbiguity(labels, "per-type threshold");
        var catalog = catalogLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknown = labels.FirstOrDefault(label => !catalog.Contains(label));
        if (unknown is not null)
        {
            throw new InvalidOperationException(
                $"Per-type confidence threshold label '{unknown}' is not an id in the Content Match catalog.");
        }
    }

    /// <summary>
    /// Depth-first pre-order: each pattern is yielded before its nested patterns, recursively.
    /// </summary>
    private static IEnumerable<ClassificationPattern> Flatten(ClassificationPattern pattern)
    {
        yield return pattern;
        foreach (var child in pattern.Patterns.SelectMany(Flatten))
        {
            yield return child;
        }
    }

    /// <summary>
    /// Reads the dataset from the source root folder. Every immediate child
    /// folder is a label and must exist in both the Content Match catalog and
    /// the exact classification profile; unknown folders and folders without
    /// supported documents fail before any service is loaded.
    /// </summary>
    public static (IReadOnlyList<BenchmarkDatasetDocument> Documents, BenchmarkDatasetAudit Audit)
        ReadDataset(
            TestSuiteSourceDefinition source,
            IReadOnlyList<string> catalogLabels,
            IReadOnlyList<string> classificationLabels,
            IReadOnlyDictionary<string, ClassificationReferenceDocument>? selectedDocuments = null)
    {
        // The root is made absolute so the prefix check and relative paths below work from one
        // fixed base.
        var root = Path.GetFullPath(source.RootFolder);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException($"Benchmark source root not found: {root}");
        }

        // An empty extension list defaults to ".pdf". Entries without a leading dot get one, so
        // "tif" becomes ".tif", and matching ignores case.
        var extensions = (source.FileExtensions.Count == 0 ? [".pdf"] : source.FileExtensions)
            .Select(value => value.StartsWith('.') ? value : $".{value}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Folders are sorted, ignoring case, so the document order is the same on every run.
        var directories = Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        if (directories.Length < 2)
        {
            throw new InvalidOperationException(
                "The benchmark dataset must contain at least two direct document-type folders.");
        }

        var labelFolders = directories.Select(Path.GetFileName).Cast<string>().ToArray();
        // Case-ambiguous folder names are rejected before case-insensitive lookup maps them onto
        // catalog labels.
        EnsureNoCaseAmbiguity(labelFolders, "dataset folders");
        // Maps any casing of a catalog id to its exact catalog spelling, which becomes the
        // document's canonical label.
        var catalog = catalogLabels.ToDictionary(label => label, label => label, StringComparer.OrdinalIgnoreCase);
        var profile = classificationLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var documents = new List<BenchmarkDatasetDocument>();
        // Maps each content hash to the label it was first seen under, across all folders, to
        // detect the same bytes filed under different labels.
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Manifest documents are grouped by label ignoring case; this stays null when no manifest
        // is given.
        var selectedByLabel = selectedDocuments?.Values
            .GroupBy(document => document.Label, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        // The trailing separator stops a sibling folder such as "set2" from passing the prefix
        // check for a root named "set".
        var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + Path.DirectorySeparatorChar;

        foreach (var directory in directories)
        {
            var rawLabel = Path.GetFileName(directory);
            if (!catalog.TryGetValue(rawLabel, out var canonicalLabel))
            {
                throw new InvalidOperationException(
                    $"Dataset folder '{rawLabel}' is not an id in the Content Match catalog.");
            }

            if (!profile.Contains(rawLabel))
            {
                throw new InvalidOperationException(
                    $"Dataset folder '{rawLabel}' is not a DocumentType.Name in the selected classification profile.");
            }

            // Every folder must hold at least one supported file at any depth, even when the
            // manifest selects none from it.
            var hasSelectableDocument = Directory
                .EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Any(path => extensions.Contains(Path.GetExtension(path)));
            if (!hasSelectableDocument)
            {
                throw new InvalidOperationException(
                    $"Dataset type folder '{rawLabel}' contains no supported documents.");
            }

            // Without a manifest, every supported file under the folder is taken, sorted. With a
            // manifest, only the documents listed for this label are taken, each validated against
            // the root and this folder.
            var labelFiles = (selectedDocuments is null
                    ? Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                        .Where(path => extensions.Contains(Path.GetExtension(path)))
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .Select(path => (FilePath: path, Reference: (ClassificationReferenceDocument?)null))
                        .ToArray()
                    : (selectedByLabel?.GetValueOrDefault(canonicalLabel)
                       ?? Array.Empty<ClassificationReferenceDocument>()).Select(reference =>
                    {
                        var relative = ClassificationBenchmarkReferenceManifest
                            .NormalizeRelativePath(reference.RelativePath);
                        // The normalized path must be relative. After resolving any ".." segments
                        // it must stay under the root, exist, and have a supported extension.
                        if (Path.IsPathRooted(relative))
                        {
                            throw new InvalidOperationException(
                                $"Reference path '{reference.RelativePath}' must be relative to the source root.");
                        }

                        var fullPath = Path.GetFullPath(Path.Combine(root, relative));
                        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                $"Reference path '{reference.RelativePath}' escapes the source root.");
                        }

                        if (!File.Exists(fullPath) || !extensions.Contains(Path.GetExtension(fullPath)))
                        {
                            throw new InvalidOperationException(
                                $"Reference document '{reference.RelativePath}' does not exist or has an unsupported extension.");
                        }

                        // The first path segment must equal the canonical label, ignoring case, so
                        // a document listed under one label cannot be taken from another label's
                        // folder.
                        var actualLabelFolder = relative.Split(
                            Path.DirectorySeparatorChar,
                            StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                        if (!string.Equals(actualLabelFolder, canonicalLabel, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                $"Reference document '{reference.RelativePath}' is labelled '{reference.Label}' but is not under that dataset folder.");
                        }

                        return (FilePath: fullPath, Reference: reference);
                    }).OrderBy(item => item.FilePath, StringComparer.OrdinalIgnoreCase).ToArray());

            // A folder from which the manifest selects nothing is skipped, and its label later
            // appears in the audit as having no documents.
            if (labelFiles.Length == 0)
            {
                continue;
            }

            counts[canonicalLabel] = labelFiles.Length;
            foreach (var item in labelFiles)
            {
                var filePath = item.FilePath;
                var reference = item.Reference;
                // SHA-256 of the full file contents as lowercase hex. It is compared with the
                // manifest's recorded hash and used to detect conflicts.
                var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(filePath))).ToLowerInvariant();
                // A blank recorded hash skips the comparison. Otherwise the comparison ignores
                // case.
                if (!string.IsNullOrWhiteSpace(reference?.FileHash)
                    && !hash.Equals(reference.FileHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Reference document '{reference.RelativePath}' no longer matches its recorded file hash.");
                }

                // Identical content under the same label is kept as separate documents. The same
                // content under two labels fails.
                if (hashes.TryGetValue(hash, out var otherLabel)
                    && !string.Equals(otherLabel, canonicalLabel, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"The same document content occurs under conflicting labels '{otherLabel}' and '{canonicalLabel}'.");
                }

                hashes[hash] = canonicalLabel;
                documents.Add(new BenchmarkDatasetDocument(
                    filePath,
                    Path.GetRelativePath(root, filePath),
                    rawLabel,
                    canonicalLabel,
                    hash));
            }
        }

        // A count mismatch means some manifest entry was not loaded. The first key with no
        // matching loaded path is reported, or "unknown" when every key matched.
        if (selectedDocuments is not null && documents.Count != selectedDocuments.Count)
        {
            var loaded = documents
                .Select(document => ClassificationBenchmarkReferenceManifest
                    .NormalizeRelativePath(document.RelativePath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var missing = selectedDocuments.Keys.FirstOrDefault(path => !loaded.Contains(
                ClassificationBenchmarkReferenceManifest.NormalizeRelativePath(path)));
            throw new InvalidOperationException(
                $"Reference manifest document '{missing ?? "unknown"}' could not be mapped to the dataset.");
        }

        // The audit lists the catalog labels that received no documents, the per-label counts and
        // the total.
        var audit = new BenchmarkDatasetAudit(
            root,
            labelFolders,
            catalogLabels,
            classificationLabels,
            catalogLabels.Where(label => !counts.ContainsKey(label)).ToArray(),
            counts,
            documents.Count);
        return (documents, audit);
    }

    /// <summary>
    /// Local-only invariant: every configured embedding, reranker and LLM
    /// endpoint must be a loopback endpoint.
    /// </summary>
    private static void ValidateLocalOnly(ContentMatchLocator locator)
    {
        if (locator.EmbeddingBackend is EmbeddingBackendMode.Ollama)
        {
            EnsureLoopback(locator.OllamaEndpoint, "Ollama embedding");
        }

        if (locator.RerankBackend == RerankBackendMode.Http)
        {
            EnsureLoopback(locator.RerankEndpoint, "reranker");
        }

        if (locator.LlmBackend == LlmBackendMode.Ollama)
        {
            EnsureLoopback(locator.OllamaEndpoint, "Ollama LLM");
        }

        if (locator.LlmBackend == LlmBackendMode.OpenAiCompatible)
        {
            EnsureLoopback(locator.LlmApiEndpoint, "OpenAI-compatible LLM");
        }
    }

    private static void EnsureLoopback(string endpoint, string component)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || !uri.IsLoopback)
        {
            throw new InvalidOperationException(
                $"The benchmark is local-only; {component} endpoint '{endpoint}' is not a loopback endpoint.");
        }
    }

    /// <summary>
    /// Blank labels are ignored. The first group whose members differ only by case, for example
    /// "Invoice" and "invoice", is reported. Exact duplicates such as "Invoice" twice pass.
    /// </summary>
    private static void EnsureNoCaseAmbiguity(IEnumerable<string> labels, string source)
    {
        var ambiguity = labels.Where(label => !string.IsNullOrWhiteSpace(label))
            .GroupBy(label => label, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Distinct(StringComparer.Ordinal).Count() > 1);
        if (ambiguity != null)
        {
            throw new InvalidOperationException(
                $"Ambiguous {source} label differing only by case: {string.Join(", ", ambiguity)}.");
        }
    }

    /// <summary>
    /// A type is the placeholder when its Id equals this fixed id or its Name is "Unclassified",
    /// ignoring case.
    /// </summary>
    private static bool IsUnclassified(DocumentType type)
        => type.Id == new Guid("11111111-1111-1111-1111-111111111111")
           || string.Equals(type.Name, "Unclassified", StringComparison.OrdinalIgnoreCase);
}
