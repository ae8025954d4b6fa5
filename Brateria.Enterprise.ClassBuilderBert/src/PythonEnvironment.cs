/*
 * Points Python.NET at a configured Python install through process environment variables, then
 * starts the embedded engine and shuts it down on disposal. Initialize must run before any Python
 * work; it sets the variables, starts the engine only if nobody has, and records success so later
 * calls return early.
 */
using Brateria.Enterprise.Common.Structures;
using Python.Runtime;

namespace Brateria.Enterprise.ClassBuilderBert;

internal sealed class PythonEnvironment : IDisposable
{
	private readonly ClassBuilderBertOptions _options;
	private readonly IProgress<ProgressMessage>? _progress;
	private bool _isInitialized;
	private bool _disposed;

	public PythonEnvironment(ClassBuilderBertOptions options, IProgress<ProgressMessage>? progress)
	{
		_options = options;
		_progress = progress;
	}

	public bool Initialize()
	{
		// A failed attempt leaves the flag false, so the next call retries the whole setup.
		if (_isInitialized) return true;

		try
		{
			SetupPythonEnvironment();
			// The engine is process-wide; if it is already running, the variables set above only
			// matter for a start made here.
			if (!PythonEngine.IsInitialized)
			{
				PythonEngine.Initialize();
			}

			// If taking the GIL throws, the catch reports the error and the flag stays false.
			using (Py.GIL())
			{
				_isInitialized = true;
				if (_options.VerboseLogging)
				{
					_progress?.Report(new ProgressMessage("Trainer initialized successfully"));
				}
				return true;
			}
		}
		catch (Exception ex)
		{
			_progress?.Report(new ProgressMessage($"Failed to initialize Trainer: {ex.Message}", 0, ProgressTypes.Error));
			return false;
		}
	}

	private void SetupPythonEnvironment()
	{
		// This exception is caught by Initialize, reported, and turned into a false return.
		if (string.IsNullOrWhiteSpace(_options.PythonHome) || string.IsNullOrWhiteSpace(_options.PythonDllPath))
			throw new InvalidOperationException("PythonHome or PythonDllPath option is not set.");

		var libPath = Path.Combine(_options.PythonHome, "Lib");
		var sitePackages = Path.Combine(libPath, "site-packages");

		Environment.SetEnvironmentVariable("PYTHONHOME", _options.PythonHome);
		// Example: PythonHome "C:\Py" gives "C:\Py\Lib;C:\Py\Lib\site-packages" on Windows, with
		// ':' as separator elsewhere.
		Environment.SetEnvironmentVariable("PYTHONPATH", $"{libPath}{Path.PathSeparator}{sitePackages}");
		Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", _options.PythonDllPath);
		Environment.SetEnvironmentVariable("PYTHONIOENCODING", "utf-8");
		Environment.SetEnvironmentVariable("PYTHONLEGACYWINDOWSSTDIO", "0");
	}

	public void Dispose()
	{
		// The flag is set even when Shutdown throws, so shutdown is attempted once; Shutdown
		// affects the whole process, not just this instance.
		if (_disposed) return;

		try
		{
			if (PythonEngine.IsInitialized)
			{
				PythonEngine.Shutdown();
				_isInitialized = false;
			}
		}
		catch (Exception ex)
		{
			_progress?.Report(new ProgressMessage($"Error during disposal: {ex.Message}", 0, ProgressTypes.Error));
		}

		_disposed = true;
	}
}
