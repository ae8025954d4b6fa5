/*
 * Turns options into the full path of an existing Python executable, or throws. An explicit
 * PythonExecutable wins over PythonHome, and PythonHome is searched only when no executable is
 * configured. Failures are exceptions, never null, so callers get either a usable path or an error
 * naming what was missing.
 */
namespace Brateria.Enterprise.ClassBuilderBert;

public static class PythonExecutableResolver
{
    public static string Resolve(ClassBuilderBertOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!string.IsNullOrWhiteSpace(options.PythonExecutable))
        {
            return ResolveConfiguredExecutable(options.PythonExecutable);
        }

        if (!string.IsNullOrWhiteSpace(options.PythonHome))
        {
            var pythonHome = Path.GetFullPath(options.PythonHome);
            // On Windows only python.exe directly in the home is tried; elsewhere bin/python3,
            // bin/python, python3, then python, and the first existing file wins.
            var candidates = OperatingSystem.IsWindows()
                ? new[] { Path.Combine(pythonHome, "python.exe") }
                : new[]
                {
                    Path.Combine(pythonHome, "bin", "python3"),
                    Path.Combine(pythonHome, "bin", "python"),
                    Path.Combine(pythonHome, "python3"),
                    Path.Combine(pythonHome, "python")
                };

            var existing = candidates.FirstOrDefault(File.Exists);
            if (existing != null)
            {
                return existing;
            }

            // A set PythonHome with no match does not fall back to PATH.
            throw new FileNotFoundException($"No Python executable was found below configured PythonHome '{pythonHome}'.");
        }

        throw new InvalidOperationException("ClassBuilderBert PythonExecutable or PythonHome must be configured.");
    }

    private static string ResolveConfiguredExecutable(string configured)
    {
        var trimmed = configured.Trim();
        // "python3" counts as a bare name and goes to the PATH search; "venv/bin/python" or an
        // absolute path counts as a path, resolved against the current directory.
        var looksLikePath = Path.IsPathFullyQualified(trimmed)
            || trimmed.Contains(Path.DirectorySeparatorChar)
            || trimmed.Contains(Path.AltDirectorySeparatorChar);

        if (looksLikePath)
        {
            var fullPath = Path.GetFullPath(trimmed);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("Configured ClassBuilderBert Python executable was not found.", fullPath);
            }

            return fullPath;
        }

        // With PATH unset the loop runs zero times and the method throws. The name is checked
        // exactly, with no extension added, so on Windows "python" will not match python.exe.
        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var directory in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory.Trim(), trimmed);
            if (File.Exists(candidate))
            {
                // A relative PATH entry is made absolute against the current directory.
                return Path.GetFullPath(candidate);
            }
        }

        throw new FileNotFoundException($"Configured ClassBuilderBert Python executable '{trimmed}' was not found on PATH.");
    }
}
