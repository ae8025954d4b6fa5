using System;
using System.IO;
using System.Threading;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Helpers
{
    /// <summary>
    /// Helper class for file operations with proper error handling
    /// </summary>
    public class FileHelper
    {
        private IProgress<ProgressMessage> _progress;
        private int _processId;
        
        public FileHelper(IProgress<ProgressMessage> progress, int processId)
        {
            this._progress = progress;
            this._processId = processId;
        }

        /// <summary>
        /// Safely delete a file with proper error handling for locked files.
        /// Retries the deletion if the file is locked or access is denied.
        /// </summary>
        /// <param name="filePath">Path to the file to delete</param>
        public void SafeDeleteFile(string filePath)
        {
            // A missing file returns at once, without the collection, the waits or any report.
            if (!File.Exists(filePath))
                return;

            // Force garbage collection to ensure any disposed objects release file handles
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The second collection reclaims objects whose finalizers have just run.
            GC.Collect();

            // Retry logic with exponential backoff for file locks
            var maxRetries = 10;
            for (int i = 0; i < maxRetries; i++)
            {
                // Only IOException and UnauthorizedAccessException are retried. Any other
                // exception propagates immediately.
                try
                {
                    File.Delete(filePath);
                    return; // Success - exit immediately
                }
                catch (IOException)
                {
                    // Only the last attempt reports and stops. Earlier failures fall through to
                    // the wait below.
                    if (i == maxRetries - 1)
                    {
                        // If we still can't delete it, log warning but continue
                        _progress?.Report(
                            new ProgressMessage(
                                $"Warning: Could not delete temporary file '{filePath}' after {maxRetries} attempts. File may be cleaned up by OS later.",
                                _processId,
                                ProgressTypes.Normal));
                        break;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    if (i == maxRetries - 1)
                    {
                        _progress?.Report(
                            new ProgressMessage(
                                "Warning: Access denied when deleting temporary file '" + filePath + "'. File may be cleaned up by OS later.",
                                _processId,
                                ProgressTypes.Normal));
                        break;
                    }
                }

                // File still locked - retry with exponential backoff
                // Wait time: initial 100ms * 2^i + random jitter (0-50ms)
                var waitTime = (100 * (1 << i)) + new Random().Next(0, 50);
                Thread.Sleep(Math.Min(waitTime, 2000)); // Cap at 2 seconds
            }
        }
    }
}
