using System.Diagnostics;

namespace Brateria.Enterprise.Activities.MetadataCleaning.Helpers
{
    /// <summary>
    /// Runs ExifTool as a child process. The executable comes from an environment override, a
    /// bundled Windows copy, or the PATH.
    /// </summary>
    public static class ExifToolHelper
    {
        /// <summary>
        /// Removes all metadata from a specified input file and saves the result to an output file using ExifTool.
        /// </summary>
        /// <param name="inputFile">The path to the input file from which metadata will be removed.</param>
        /// <param name="outputFile">The path where the modified file will be saved without metadata.</param>
        /// <returns>Returns true if the metadata removal process is successful.</returns>
        /// <exception cref="FileNotFoundException">
        /// Thrown on Windows when ExifTool\exiftool.exe is not found in the runtime folder.
        /// </exception>
        /// <exception cref="Exception">
        /// Thrown if there is an error during the metadata removal process or if ExifTool fails to execute.
        /// </exception>
        public static bool StripAllMetadata(string inputFile, string outputFile)
        {
            var exiftoolPath = ResolveExifToolPath();

            // ArgumentList passes each argument separately, so paths containing spaces need no
            // quoting. Only the EXIF and XMP groups are deleted, and -o writes to outputFile.
            var processInfo = new ProcessStartInfo
            {
                FileName = exiftoolPath,
                ArgumentList = { "-exif:all=", "-xmp:all=", "-overwrite_original", "-o", outputFile, inputFile },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using Process process = new() { StartInfo = processInfo };

            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Could not start ExifTool ('{exiftoolPath}'). On Windows the self-contained exiftool.exe ships alongside the app; " +
                    "on Linux/containers install the Perl tool (e.g. 'apt-get install libimage-exiftool-perl') or point BRATERIA_EXIFTOOL_PATH at the binary.", ex);
            }
            // Both streams are read before waiting for exit. Only stderr is kept, for the error
            // message.
            process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();

            // A nonzero exit throws with stderr, so the method never returns false.
            if (process.ExitCode == 0)
            {
                return true;
            }

            throw new Exception("Error removing metadata: " + stderr);
        }

        private static string ResolveExifToolPath()
        {
            // Explicit override: points at any exiftool executable or wrapper.
            var overridePath = Environment.GetEnvironmentVariable("BRATERIA_EXIFTOOL_PATH");
            // The override is used as given, without an existence check. A whitespace-only value
            // counts as unset.
            if (!string.IsNullOrWhiteSpace(overridePath))
                return overridePath;

            if (OperatingSystem.IsWindows())
            {
                var path = Path.Combine(AppContext.BaseDirectory, "ExifTool", "exiftool.exe");
                // On Windows the bundled copy is required. On other platforms a missing exiftool
                // surfaces as the start failure above.
                if (!File.Exists(path))
                    throw new FileNotFoundException("ExifTool missing in runtime folder", path);
                return path;
            }

            // Other platforms: rely on the exiftool found on the PATH.
            return "exiftool";
        }
    }
}
