using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Runs a BERT optimization benchmark suite: the labelled documents are one subfolder per label
/// under Source.RootFolder, and every recipe is trained and scored by the Python optimization script
/// (Scripts/bert_optimization.py beside the program) in the environment at PythonHome.
/// </summary>
public sealed class BertOptimizationBenchmarkRunner
{
    private const string ScriptRelativePath = "Scripts/bert_optimization.py";

    /// <summary>
    /// Checks the suite and counts its labelled documents without OCR or training. The label folders,
    /// in ordinal order, are the catalog labels; a label needs at least one document.
    /// </summary>
    public BertOptimizationPreflightSummary ValidatePreflight(TestSuiteDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        definition.Validate();
        if (definition.Mode != TestSuiteMode.BertOptimizationBenchmark)
            throw new InvalidOperationException("This suite is not a BERT optimization benchmark.");
        if (string.IsNullOrWhiteSpace(definition.Source.RootFolder) || !Directory.Exists(definition.Source.RootFolder))
            throw new DirectoryNotFoundException($"Dataset root folder '{definition.Source.RootFolder}' does not exist.");

        var extensions = definition.Source.FileExtensions.Count == 0
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf" }
            : definition.Source.FileExtensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var perLabel = Directory.EnumerateDirectories(definition.Source.RootFolder)
            .OrderBy(directory => Path.GetFileName(directory), StringComparer.Ordinal)
            .ToDictionary(
                directory => Path.GetFileName(directory),
                directory => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                    .Count(path => extensions.Contains(Path.GetExtension(path))),
                StringComparer.Ordinal);
        if (perLabel.Count < 2)
            throw new InvalidOperationException("A BERT optimization benchmark needs at least two label folders.");
        var empty = perLabel.Where(item => item.Value == 0).Select(item => item.Key).ToArray();
        if (empty.Length != 0)
            throw new InvalidOperationException("Label folders without supported documents: " + string.Join(", ", empty));

        return new BertOptimizationPreflightSummary(perLabel.Values.Sum(), perLabel.Keys.ToArray(), perLabel);
    }

    /// <summary>
    /// Checks the suite and the training environment, then trains and scores the recipes. This
    /// machine holds neither the optimization script nor, as a rule, a Python environment with the
    /// base models; either absence ends the run here with an error that names it.
    /// </summary>
    public BertOptimizationBenchmarkResult Run(
        CoreSettings settings,
        TestSuiteDefinition definition,
        IProgress<ProgressMessage> progress,
        CancellationToken cancellationToken)
    {
        ValidatePreflight(definition);
        cancellationToken.ThrowIfCancellationRequested();
        var pythonHome = definition.BertOptimization.PythonHome;
        if (string.IsNullOrWhiteSpace(pythonHome) || !Directory.Exists(pythonHome))
            throw new DirectoryNotFoundException($"BERT optimization needs a Python environment; PythonHome '{pythonHome}' does not exist.");
        var script = Path.Combine(AppContext.BaseDirectory, ScriptRelativePath);
        if (!File.Exists(script))
            throw new FileNotFoundException($"BERT optimization needs the training script {ScriptRelativePath} beside the program; it is not installed.", script);
        throw new NotSupportedException("The BERT optimization training cycles (recipe screening, confirmation and gates) are not built yet.");
    }

    /// <summary>
    /// The review work a trial leaves to people: every review action counts once, and every
    /// confident error counts ConfidentErrorPenalty times, since nobody was asked to look at it.
    /// </summary>
    public static double OperationalReviewCost(BertOptimizationTrialResult trial, BertOptimizationBenchmarkDefinition definition) =>
        trial.ReviewActions + ((double)definition.ConfidentErrorPenalty * trial.ConfidentErrors);
}
