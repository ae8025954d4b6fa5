using Brateria.Enterprise.Common.Structures;
using static Brateria.Enterprise.Common.FileSanitizer;

namespace Brateria.Enterprise.Common.FileSanitizers
{
    /// <summary>
    /// Holds state and progress reporting capability for sanitization strategies.
    /// </summary>
    internal sealed class SanitizationContext
    {
        public SanitationModes Mode { get; }
        public IProgress<ProgressMessage>? Progress { get; }
        public int ProcessId { get; }
        public bool SafeMode { get; }

        public SanitizationContext(IProgress<ProgressMessage>? progress, int processId, SanitationModes mode, bool safeMode)
        {
            Progress = progress;
            ProcessId = processId;
            Mode = mode;
            SafeMode = safeMode;
        }

        public void Report(string message, ProgressTypes type = ProgressTypes.Normal)
        {
            // Does nothing when no progress sink was given.
            Progress?.Report(new ProgressMessage(message, ProcessId, type));
        }

        /// <summary>
        /// Exceptions are swallowed only in SafeMode; otherwise they propagate unchanged. Callers
        /// detect a skipped action through state it did not set, such as a document left null.
        /// </summary>
        public void SafeExecute(Action action, string operationName)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (SafeMode)
            {
                // Log the failure but allow the caller to handle partial success
                Report($"Safe mode: Skipping {operationName} due to error: {ex.Message}", Structures.ProgressTypes.Error);
                // We don't rethrow in SafeMode; we just skip this operation.
            }
        }
    }
}
