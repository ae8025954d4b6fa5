/*
 * Keeps one lazily created, process-wide manager holding a name-keyed map of ONNX classifiers.
 * Shutdown holds the static lock while it releases the shared classifier once per map entry,
 * clears the map, and then forces the underlying singleton down.
 */
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// Thread-safe singleton manager for TextClassifierBertOnnx instances
    /// Ensures ONNX models are shared across all threads efficiently
    /// </summary>
    public class TextClassifierManagerOnnx : IDisposable
    {
        private static readonly object _lock = new();
        private static TextClassifierManagerOnnx _instance;
        private readonly Dictionary<string, TextClassifierBertOnnx> _classifiers;
        private bool _disposed;

        private TextClassifierManagerOnnx()
        {
            _classifiers = [];
        }

        public static TextClassifierManagerOnnx Instance
        {
            get
            {
                // The unlocked check skips locking once the manager exists. The ??= under the lock
                // keeps two racing threads from creating two managers.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new TextClassifierManagerOnnx();
                    }
                }

                return _instance;
            }
        }

        public void Shutdown(IProgress<ProgressMessage> progress = null, int processId = 0)
        {
            lock (_lock)
            {
                // Release all classifier instances first
                foreach (TextClassifierBertOnnx classifier in _classifiers.Values)
                {
                    // The call is not passed the entry, so it runs once per entry, and not at all
                    // for an empty map.
                    TextClassifierBertOnnx.ReleaseInstance(progress, processId);
                }

                _classifiers.Clear();

                // Force shutdown the underlying singleton
                TextClassifierBertOnnx.ForceShutdown(progress, processId);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            Shutdown();
            // The flag is set only after Shutdown returns, so a throwing Shutdown leaves a later
            // Dispose free to retry.
            _disposed = true;
        }
    }
}
