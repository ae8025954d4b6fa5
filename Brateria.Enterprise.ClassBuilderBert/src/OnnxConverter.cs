using Brateria.Enterprise.Common.Structures;
using Python.Runtime;

namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Converts trained PyTorch models to ONNX format using optimum.
/// </summary>
public class OnnxConverter
{
    private readonly IProgress<ProgressMessage> _progress;
    private readonly bool _verboseLogging;

    public OnnxConverter(IProgress<ProgressMessage> progress, bool verboseLogging = true)
    {
        _progress = progress;
        _verboseLogging = verboseLogging;
    }

    /// <summary>
    /// Converts the model at the specified path to ONNX format.
    /// </summary>
    /// <param name="scope">Python scope with environment setup</param>
    /// <param name="modelPath">Path to the trained PyTorch model</param>
    /// <returns>Result of conversion attempt</returns>
    public OnnxConversionResult ConvertToOnnx(PyModule scope, string modelPath)
    {
        var result = new OnnxConversionResult();

        try
        {
            // The script reads model_path and progress_report as globals, so both must be set
            // before Exec runs.
            scope.Set("model_path", modelPath.ToPython());
            scope.Set("progress_report", new Action<string>(msg =>
            {
                // Blank or whitespace-only messages from the script are dropped rather than
                // reported.
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    _progress.Report(new ProgressMessage(msg));
                }
            }).ToPython());

            // Resolved against the application base directory, not the working directory, so the
            // script must ship beside the binaries.
            var scriptPath = Path.Combine(AppContext.BaseDirectory, "scripts/onnx_converter.py");
            var scriptContent = File.ReadAllText(scriptPath);
            scope.Exec(scriptContent);

            // The script must define conversion_success, conversion_error and onnx_model_path; if
            // one is missing, the failure lands in the catch below.
            dynamic success = scope.Get("conversion_success");
            dynamic errorMsg = scope.Get("conversion_error");
            dynamic onnxPath = scope.Get("onnx_model_path");

            result.Success = success.As<bool>();
            result.ErrorMessage = errorMsg.As<string>();
            result.OnnxModelPath = onnxPath?.As<string>();

            if (result.Success)
            {
                _progress.Report(new ProgressMessage("ONNX conversion completed successfully"));
                _progress.Report(new ProgressMessage($"ONNX model available at: {result.OnnxModelPath}"));
            }
            else
            {
                // A failed conversion is reported but not thrown, and the trained PyTorch model
                // stays in place.
                _progress.Report(new ProgressMessage($"ONNX conversion failed: {result.ErrorMessage}", 0, ProgressTypes.Error));
                _progress.Report(new ProgressMessage("To fix: pip install optimum[onnxruntime] onnx"));
                _progress.Report(new ProgressMessage("PyTorch model is still available for use"));
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including a missing script file or a Python error, becomes a failed
            // result rather than propagating.
            result.Success = false;
            result.ErrorMessage = $"Unexpected error during ONNX conversion: {ex.Message}";
            _progress.Report(new ProgressMessage($"ONNX conversion error: {ex.Message}", 0, ProgressTypes.Error));
            return result;
        }
    }

    /// <summary>
    /// Result of an ONNX conversion attempt.
    /// </summary>
    public class OnnxConversionResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether conversion succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the path where the ONNX model was saved.
        /// </summary>
        public string? OnnxModelPath { get; set; }

        /// <summary>
        /// Gets or sets the error message if conversion failed.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
