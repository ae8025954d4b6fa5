/*
 * Adapts the engine service's Redact call to the activity contract, like the recognition activity
 * but without page callbacks. Progress sink, process id and cancellation token are fixed at
 * construction.
 */
using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.Abbyy;

/// <summary>
/// Enterprise.Core implementation of IActivity that wraps IAbbyyEngineService.Redact.
/// </summary>
public sealed class AbbyyRedactionActivity : IActivity, IDisposable
{
    private readonly IAbbyyEngineService _service;
    private readonly IProgress<ProgressMessage>? _progress;
    private readonly int _processId;
    private readonly System.Threading.CancellationToken _ct;

    public AbbyyRedactionActivity(
        IAbbyyEngineService service,
        IProgress<ProgressMessage>? progress,
        int processId,
        System.Threading.CancellationToken ct)
    {
        _service = service;
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }

    /// <summary>
    /// Every call reuses the token captured at construction, so cancelling it affects all later
    /// calls on this instance. A profile that is not redaction settings makes the cast throw.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile? settings, IFieldPopulator? pop)
        => _service.Redact(
            docProcess,
            (RedactionSettings?)settings,
            pop,
            _progress,
            _processId,
            _ct);

    public void Dispose()
    {
    }
}
