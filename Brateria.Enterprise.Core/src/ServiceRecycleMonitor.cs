/*
 * Decides when a service instance is due to be recycled. The constructor turns the configured
 * minutes into IntervalMinutes and enables the monitor only when it runs as a service with a
 * positive interval. MarkProcessingStarted records the first processing time once, and IsDue
 * becomes true when the interval has passed since then. IsDue therefore stays false until
 * MarkProcessingStarted has been called.
 */
using System.Globalization;

namespace Brateria.Enterprise.Core
{
    /// <summary>
    /// Decides when a long-running service instance should exit so Service
    /// Control Manager can recycle it.
    /// </summary>
    internal sealed class ServiceRecycleMonitor
    {
        internal const int DefaultIntervalMinutes = 120;

        private readonly TimeProvider timeProvider;
        private readonly bool enabled;
        /// <summary>
        /// Set only once; later MarkProcessingStarted calls do not move it.
        /// </summary>
        private long? firstProcessingTimestamp;

        internal ServiceRecycleMonitor(string? configuredInterval, bool isRunAsService, Action<string>? logWarning, TimeProvider? timeProvider = null)
        {
            this.timeProvider = timeProvider ?? TimeProvider.System;

            IntervalMinutes = ParseInterval(configuredInterval, logWarning);
            enabled = isRunAsService && IntervalMinutes > 0;
        }

        internal int IntervalMinutes { get; }

        /// <summary>
        /// With IntervalMinutes 90 and processing first marked at T, IsDue is false before T plus
        /// 90 minutes and true from then on.
        /// </summary>
        internal bool IsDue => enabled
            && firstProcessingTimestamp.HasValue
            && timeProvider.GetElapsedTime(firstProcessingTimestamp.Value) >= TimeSpan.FromMinutes(IntervalMinutes);

        internal string RestartMessage => $"Service recycling: interval of {IntervalMinutes} minutes elapsed since first processing. Restarting service.";

        /// <summary>
        /// Captures the processing start timestamp.
        /// </summary>
        internal long? CaptureProcessingStart()
        {
            // Lets the caller take the time before processing and pass it to MarkProcessingStarted
            // later; null when disabled.
            return enabled ? timeProvider.GetTimestamp() : null;
        }

        internal void MarkProcessingStarted(long? startedAt = null)
        {
            if (enabled)
            {
                firstProcessingTimestamp ??= startedAt ?? timeProvider.GetTimestamp();
            }
        }

        private static int ParseInterval(string? configuredInterval, Action<string>? logWarning)
        {
            if (configuredInterval == null)
            {
                return DefaultIntervalMinutes;
            }

            // "0" is accepted and disables recycling, while "-5" or "abc" logs the warning and
            // falls back to 120.
            if (int.TryParse(configuredInterval, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) && minutes >= 0)
            {
                return minutes;
            }

            logWarning?.Invoke(
                $"Warning: invalid ServiceRecycling:IntervalMinutes. " +
                $"Expected a non-negative integer; using {DefaultIntervalMinutes} minutes.");
            return DefaultIntervalMinutes;
        }
    }
}
