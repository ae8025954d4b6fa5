/*
 * Raises OnRefreshTick every 20 seconds from a timer started in the constructor, skipping ticks
 * while an earlier one is being handled.
 */
namespace Brateria.Enterprise.Portal.Services;

public class RefreshDisplayService : IDisposable
{
    private readonly System.Timers.Timer _timer;
    /// <summary>
    /// Set while a tick's handlers run; an overlapping tick returns without raising the event.
    /// </summary>
    private bool _isProcessing;
    private const int IntervalMs = 20000;

    public RefreshDisplayService()
    {
        _timer = new System.Timers.Timer(IntervalMs);
        _timer.Elapsed += TimerTick;
        _timer.Enabled = true;
    }

    public event Action? OnRefreshTick;

    private void TimerTick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (_isProcessing)
            return;

        _isProcessing = true;

        try
        {
            OnRefreshTick?.Invoke();
        }
        finally
        {
            // Cleared in finally so a throwing handler cannot block all later ticks.
            _isProcessing = false;
        }
    }

    public void RefreshCompleted()
    {
        _isProcessing = false;
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
