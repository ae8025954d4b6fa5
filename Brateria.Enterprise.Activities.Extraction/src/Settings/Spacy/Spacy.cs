/*
 * Hosts an embedded Python runtime through Python.NET and runs spaCy models on text, caching one
 * Pipeline per model path. Initialize points Python at its home directory, starts the engine and
 * releases the GIL, returning a PythonLock handle. Callers then get pipelines through For and
 * process text, with each call reacquiring the GIL. Disposing the handle runs Shutdown, which
 * disposes the cached pipelines and stops the engine once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Python.Runtime;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Spacy
{
    public static class Spacy
    {
        /// <summary>
        /// Thread state saved by BeginAllowThreads in Initialize and handed back to EndAllowThreads
        /// in Shutdown.
        /// </summary>
        private static nint _threadState = 0;
        private static bool _disposed = false;

        private static readonly Dictionary<string, Pipeline> _pipelines = new(); // modelPath to Pipeline instance mapping
        /// <summary>
        /// Guards the double-checked _disposed test in Shutdown.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>
        /// With no DLL path, the home is a Python folder beside the assembly's parent directory;
        /// for an assembly in /app/bin on Linux, that gives /app/Python/libpython313.so.
        /// </summary>
        public static Task<PythonLock> Initialize(string pythonDllPath)
        {
            string pythonHome = "";
            
            if (string.IsNullOrWhiteSpace(pythonDllPath))
            {
                var assemblyPath = GetAssemblyDirectory();
                var osDir = Directory.GetParent(assemblyPath)?.FullName;
                if (!string.IsNullOrEmpty(osDir))
                {   
                    pythonHome = Path.Combine(osDir, "Python");
                    pythonDllPath = Path.Combine(pythonHome, GetPythonLibraryName("313"));
                }
            }
            else
            {
                pythonHome = Path.GetDirectoryName(pythonDllPath);
            }
            // Set PYTHONHOME and PYTHONPATH so spacy is found in the Python installation
            Environment.SetEnvironmentVariable("PYTHONHOME", pythonHome);
            Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(pythonHome, "Lib") + Path.PathSeparator + Path.Combine(pythonHome, "Lib", "site-packages"));
            
            // Python.NET reads this variable to locate the Python library, so it must be set
            // before PythonEngine.Initialize.
            Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", pythonDllPath);
            
            PythonEngine.Initialize();
            // Releases the GIL held by the initializing thread so that Py.GIL calls on any thread
            // can acquire it.
            _threadState = PythonEngine.BeginAllowThreads();
            TestPythonVersion();
            return Task.FromResult(new PythonLock());
        }
        

        /// <summary>
        /// The cache lookup and the model load both run while holding the GIL, and later calls with
        /// the same path return the same instance without reloading.
        /// </summary>
        public static Pipeline For(string modelPath)
        {
            using var gil = Py.GIL();

            if (_pipelines.TryGetValue(modelPath, out var pl))
            {
                return pl;
            }
    
            dynamic sp = Py.Import("spacy");
            dynamic model = sp.load(modelPath);
            var pip = new Pipeline(modelPath, model);
            _pipelines[modelPath] = pip;
            
            return pip;
        }
        private static void TestPythonVersion()
        {
        }
        /// <summary>
        /// Pipelines are disposed first because their Dispose takes the GIL, which needs the
        /// running engine. The saved thread state is restored before PythonEngine.Shutdown.
        /// </summary>
        private static void Shutdown()
        {
            if (!_disposed)
            {
                lock (_lock)
                {
                    if (!_disposed)
                    {
                        foreach (var p in _pipelines.Values)
                        {
                            p.Dispose();
                        }
                        _pipelines.Clear();
                        _disposed = true;
                        PythonEngine.EndAllowThreads(_threadState);
                        _threadState = IntPtr.Zero;
                        PythonEngine.Shutdown();
                    }
                }
            }
        }
        /// <summary>
        /// Passes Location through UriBuilder and UnescapeDataString so percent-encoded characters
        /// become plain path characters, then returns the containing folder.
        /// </summary>
        public static string GetAssemblyDirectory()
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            UriBuilder uri = new(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }
        /// <summary>
        /// For version "313", this gives python313.dll on Windows, libpython313.so on Linux and
        /// libpython313.dylib on macOS. Any other OS falls back to the .so name.
        /// </summary>
        private static string GetPythonLibraryName(string version)
        {
            if (OperatingSystem.IsWindows())
                return $"python{version}.dll";
            else if (OperatingSystem.IsLinux())
                return $"libpython{version}.so";
            else if (OperatingSystem.IsMacOS())
                return $"libpython{version}.dylib";
            else
                return $"libpython{version}.so";
        }

        public sealed class Pipeline : IDisposable
        {
            private dynamic _nlp = null;

            public string ModelFolder { get; set; }

            internal Pipeline(string modelPath, dynamic pipeline)
            {
                _nlp = pipeline;
                ModelFolder = modelPath;
            }

            /// <summary>
            /// Runs the model on document.Value and replaces document.Entities with the entities
            /// found.
            /// </summary>
            public void ProcessSingle(SpacyDoc document)
            {
                using var gil = Py.GIL();
                _nlp(document.Value);

                dynamic s_doc = _nlp(document.Value);
                SyncBack(s_doc, document);
                
            }
            /// <summary>
            /// Returns only labels and character offsets, not entity text.
            /// </summary>
            public List<SmallEntity> ProcessText(string text)
            {
                using var gil = Py.GIL();
                _nlp(text);
                dynamic s_doc = _nlp(text);
                List<SmallEntity> ents = ExtractEntsFromDoc(s_doc);
                return ents;
            }
            private List<SmallEntity> ExtractEntsFromDoc(dynamic s_doc)
            {
                var ents = new List<SmallEntity>();
                foreach (dynamic ent in s_doc.ents)
                {
                    ents.Add(new SmallEntity() { Label = ent.label_, Start = ent.start_char, End = ent.end_char });
                }
                return ents;
            }
            /// <summary>
            /// Replaces any existing entity list rather than appending. Text is trimmed, but Start
            /// and End keep spaCy's untrimmed offsets.
            /// </summary>
            private void SyncBack(dynamic s_doc, SpacyDoc document)
            {
                document.Entities = new List<Entity>();
                foreach (dynamic ent in s_doc.ents)
                {
                    document.Entities.Add(new Entity { Category = ent.label_, Text = ent.text.Trim(), Start = ent.start_char, End = ent.end_char });
                }

            }
            /// <summary>
            /// Drops the model reference while holding the GIL, so the Python object is released
            /// under the lock.
            /// </summary>
            public void Dispose()
            {
                using var gil = Py.GIL();
                _nlp = null;
            }
        }

        /// <summary>
        /// Disposing this handle shuts down the whole Python engine for every pipeline.
        /// </summary>
        public sealed class PythonLock : IDisposable
        {
            internal PythonLock()
            {
              
            }
            public void Dispose()
            {
                Spacy.Shutdown();
            }
        }
    }
}
