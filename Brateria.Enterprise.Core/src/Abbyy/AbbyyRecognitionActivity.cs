/*
 * Adapts the recognition engine service to the activity contract. The constructor fixes the
 * progress sink, process id, cancellation token and the two page callbacks. Each Execute call
 * forwards the document process, settings and populator, together with those stored values, to
 * Recognize and returns its result.
 */
using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Core.Abbyy;

/// <summary>
/// Enterprise.Core implementation of IActivity that wraps IAbbyyEngineService.Recognize.
/// </summary>
public sealed class AbbyyRecognitionActivity : IActivity, IDisposable
{
    private readonly IAbbyyEngineService _service;
    private readonly IProgress<ProgressMessage>? _progress;
    private readonly int _processId;
    private readonly System.Threading.CancellationToken _ct;
    private readonly Action<WorkflowDocument>? _separatePages;
    private readonly Action<WorkflowDocument>? _mergePages;

    public AbbyyRecognitionActivity(
        IAbbyyEngineService service,
        IProgress<ProgressMessage>? progress,
        int processId,
        System.Threading.CancellationToken ct,
        Action<WorkflowDocument>? separatePages,
        Action<WorkflowDocument>? mergePages)
    {
        _service = service;
        _progress = progress;
        _processId = processId;
        _ct = ct;
        _separatePages = separatePages;
        _mergePages = mergePages;
    }

    /// <summary>
    /// The cast narrows the generic profile to recognition settings. A null profile stays null,
    /// while a profile of an unrelated type makes the cast throw before Recognize runs.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile? settings, IFieldPopulator? pop)
        => _service.Recognize(
            docProcess,
            (RecognitionSettings?)settings,
            pop,
            _progress,
            _processId,
            _ct,
            _separatePages,
            _mergePages);

    /// <summary>
    /// Nothing is released here; the service and callbacks given to the constructor are left as
    /// they are.
    /// </summary>
    public void Dispose()
    {
    }
}
