using Brateria.Enterprise.ClassifierModel;
using System;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Bert
{
    /// <summary>
    /// Factory class for creating and managing TextClassifierBert instances
    /// </summary>
    public static class TextClassifierFactory
    {
        private static readonly object _lock = new();
        private static TextClassifierManager _manager;

        /// <summary>
        /// Initialize the TextClassifier system with options
        /// Call this once at application startup
        /// </summary>
        /// <param name="options">Configuration options for the classifier</param>
        public static void Initialize(TextClassifierOptions options)
        {
            lock (_lock)
            {
                // Only the first call's options take effect; later calls are ignored until
                // Shutdown clears the manager.
                _manager ??= new TextClassifierManager(options);
            }
        }

        /// <summary>
        /// Get the shared TextClassifierBert instance with thread safety
        /// Throws if Initialize() hasn't been called
        /// </summary>
        public static TextClassifierBert GetClassifier()
        {
            lock (_lock)
            {
                if (_manager == null)
                {
                    throw new InvalidOperationException("TextClassifierFactory must be initialized before use");
                }

                // Fetching under the same lock keeps a concurrent Shutdown from disposing the
                // manager mid-call.
                return _manager.GetClassifier();
            }
        }

        /// <summary>
        /// Release the classifier instance
        /// </summary>
        public static void ReleaseClassifier()
        {
            lock (_lock)
            {
                _manager?.ReleaseClassifier();
            }
        }

        /// <summary>
        /// Cleanup and shutdown the TextClassifier system
        /// </summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                _manager?.Dispose();
                // Clearing the field lets a later Initialize build a fresh manager with new
                // options.
                _manager = null;
            }
        }
    }
}
