using System;
using Microsoft.ML.OnnxRuntime;

namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// Загружает нативную библиотеку ONNX Runtime один раз на процесс.
    /// The native library comes from the Microsoft.ML.OnnxRuntime package (runtimes/&lt;rid&gt;/native);
    /// creating the shared environment loads it, so a missing library fails here with a clear message
    /// instead of inside the first session.
    /// </summary>
    public static class OnnxRuntimeNativeLoader
    {
        private static readonly object Sync = new object();
        private static bool _loaded;

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (Sync)
            {
                if (_loaded) return;
                try
                {
                    OrtEnv.Instance().DisableTelemetryEvents();
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is TypeInitializationException || ex is BadImageFormatException)
                {
                    throw new InvalidOperationException("The ONNX Runtime native library could not be loaded for this platform.", ex);
                }
                _loaded = true;
            }
        }
    }
}
