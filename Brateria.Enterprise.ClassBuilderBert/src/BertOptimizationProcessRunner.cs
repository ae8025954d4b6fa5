/*
 * Runs a Python BERT script as a child process in "train" or "predict" mode, allowing one job at a
 * time through a machine-wide named semaphore on Windows or a process-wide SemaphoreSlim
 * elsewhere. Before starting, it builds a SHA-256 hash over the request, the script, the optional
 * policy file, the documents file and the model folders, and skips the run when the output folder
 * already holds result.json with a matching stored hash or when a pruned-model resume check
 * passes. The script writes into a fresh staging folder. After exit code 0 with a result.json,
 * path strings in that result are rewritten to the final folder, the hash is stored and the folder
 * is moved into place by renames with backup and retry. Each output line is collected and
 * forwarded to the optional progress sink, and the staging folder is removed in finally.
 */
using System;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>Runs isolated PyTorch jobs; only one BERT job may use the GPU at a time.</summary>
public sealed class BertOptimizationProcessRunner : IBertOptimizationProcessRunner
{
    /// <summary>
    /// The Global\ prefix puts the kernel semaphore in the machine-wide namespace, so separate
    /// processes and sessions on Windows share this one slot; it is opened only when running on
    /// Windows.
    /// </summary>
    private const string GpuSemaphoreName = "Global\\Brateria.ClassBuilderBert.Gpu";
    /// <summary>
    /// A stored benchmark manifest must carry exactly this string, compared ordinally, for either
    /// pruned-model resume check to accept a completed output.
    /// </summary>
    private const string CurrentAlgorithmVersion = "brateria-bert-optimization-v5";
    /// <summary>
    /// Single-slot lock used when not on Windows; being static, every runner instance in this
    /// process shares it, but it does not coordinate separate processes.
    /// </summary>
    private static readonly SemaphoreSlim LinuxContainerGpuSemaphore = new(1, 1);
    private readonly ClassBuilderBertOptions _options;
    /// <summary>
    /// Optional sink that receives every non-null stdout and stderr line, reported from the process
    /// event threads, plus staging-cleanup failures.
    /// </summary>
    private readonly IProgress<ProgressMessage>? _progress;

    /// <summary>Initializes BERT process execution.</summary>
    public BertOptimizationProcessRunner(ClassBuilderBertOptions options, IProgress<ProgressMessage>? progress = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _progress = progress;
    }

    /// <summary>Executes one prediction or training request with an operation timeout.</summary>
    public async Task<BertOptimizationProcessResult> RunAsync(BertOptimizationProcessRequest request,
        CancellationToken cancellationToken)
    {
        // Started before the lock wait so request.Timeout covers both waiting for the GPU lock and
        // running the process; the remaining budget is derived from it after the lock is held.
        var operationStopwatch = Stopwatch.StartNew();
        var python = PythonExecutableResolver.Resolve(_options);
        var script = Path.Combine(AppContext.BaseDirectory, "Scripts", "bert_optimization.py");
        if (!File.Exists(script))
        {
            throw new FileNotFoundException("The BERT optimization Python script is unavailable.", script);
        }
        if (!File.Exists(request.RequestFile))
        {
            throw new FileNotFoundException("BERT optimization request file not found.", request.RequestFile);
        }
        // The comparison at the resume check ignores case because this base hash is lowercase hex,
        // while the policy-file branch below yields uppercase hex from hashing the concatenated
        // hex strings.
        var requestHash = ComputeRequestHash(request.RequestFile, script);
        var policyFile = Path.Combine(Path.GetDirectoryName(script)!, "classification_policy.py");
        if (File.Exists(policyFile))
        {
            requestHash = Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(requestHash + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(policyFile))))));
        }
        // The hash file is written into staging only after a successful run, so it appears in the
        // published folder only next to a completed result.
        var hashFile = Path.Combine(request.OutputFolder, ".request-sha256");
        // The pruned-model checks run when the stored hash differs; deleting trainable weight
        // files from a model folder changes the model identity hash, so an exact match alone would
        // force a rerun.
        if (File.Exists(Path.Combine(request.OutputFolder, "result.json")) && File.Exists(hashFile))
        {
            var previousHash = File.ReadAllText(hashFile).Trim();
            if (string.Equals(previousHash, requestHash, StringComparison.OrdinalIgnoreCase)
                || CanResumeCompletedTrainingWithPrunedSource(request)
                || CanResumeCompletedPredictionWithPrunedModel(request))
            {
                // No process is started: success with exit code 0 and the elapsed time so far,
                // with a fixed message in the stdout field.
                return new BertOptimizationProcessResult(true, false, 0, operationStopwatch.Elapsed,
                    request.OutputFolder, "Resumed completed BERT operation with matching request hash.",
                    string.Empty);
            }
        }
        // Creates the parent of the output folder; the staging folder is a sibling in that same
        // parent, which the final Directory.Move rename needs.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.OutputFolder))!);
        // A fresh GUID suffix per run keeps concurrent or leftover staging folders from colliding
        // with each other.
        var stagingFolder = request.OutputFolder + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(stagingFolder);
        // If the named semaphore already exists, this opens the existing one and its counts are
        // ignored. The using declaration disposes it only after the finally below has released it.
        using var windowsGpuSemaphore = OperatingSystem.IsWindows() ? new Semaphore(1, 1, GpuSemaphoreName) : null;
        var hasSemaphore = false;
        try
        {
            // Both waits are bounded by the full request timeout and return false on timeout;
            // cancellation surfaces as OperationCanceledException before hasSemaphore is set.
            hasSemaphore = windowsGpuSemaphore is null
                ? await LinuxContainerGpuSemaphore.WaitAsync(request.Timeout, cancellationToken).ConfigureAwait(false)
                : await WaitForSemaphoreAsync(windowsGpuSemaphore, request.Timeout, cancellationToken).ConfigureAwait(false);
            if (!hasSemaphore)
            {
                throw new TimeoutException("Timed out while waiting for the local BERT GPU lock.");
            }
            // Example: a 10-minute timeout with 3 minutes spent waiting leaves 7 minutes for the
            // Python process.
            var processTimeout = request.Timeout - operationStopwatch.Elapsed;
            if (processTimeout <= TimeSpan.Zero)
            {
                throw new TimeoutException("The BERT operation timeout elapsed while waiting for the local GPU lock.");
            }
            // Direct start without a shell so both streams can be redirected and read line by line
            // through the events below.
            var startInfo = new ProcessStartInfo(python)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes each argument separately. Paths are made absolute because the
            // working directory is the application base directory rather than the caller's.
            startInfo.ArgumentList.Add(script);
            startInfo.ArgumentList.Add("--mode");
            startInfo.ArgumentList.Add(request.Mode);
            startInfo.ArgumentList.Add("--request");
            startInfo.ArgumentList.Add(Path.GetFullPath(request.RequestFile));
            startInfo.ArgumentList.Add("--output");
            startInfo.ArgumentList.Add(Path.GetFullPath(stagingFolder));
            // Puts Hugging Face transformers, datasets and hub into offline mode and turns off
            // tokenizer parallelism for the child process.
            startInfo.Environment["TRANSFORMERS_OFFLINE"] = "1";
            startInfo.Environment["HF_DATASETS_OFFLINE"] = "1";
            startInfo.Environment["HF_HUB_OFFLINE"] = "1";
            startInfo.Environment["TOKENIZERS_PARALLELISM"] = "false";
            // The request is parsed again here to turn recipe settings into environment variables
            // and the memory limit watched by the loop below.
            using var requestJson = JsonDocument.Parse(File.ReadAllText(request.RequestFile));
            var memoryLimitMb = 0;
            if (requestJson.RootElement.TryGetProperty("recipe", out var recipePropertyJson))
            {
                // Only the exact string "Cpu" hides all CUDA devices; any other value leaves GPU
                // visibility unchanged.
                if (recipePropertyJson.TryGetProperty("trainingDevice", out var deviceJson) && deviceJson.GetString() == "Cpu")
                {
                    startInfo.Environment["CUDA_VISIBLE_DEVICES"] = "-1";
                }
                // GetInt32 throws for a non-numeric or out-of-range value; that happens after the
                // lock is taken, and finally still releases it.
                if (recipePropertyJson.TryGetProperty("cpuThreads", out var threadsJson))
                {
                    startInfo.Environment["OMP_NUM_THREADS"] = threadsJson.GetInt32().ToString();
                    startInfo.Environment["MKL_NUM_THREADS"] = threadsJson.GetInt32().ToString();
                }
                // A missing, zero or negative value leaves memoryLimitMb at or below zero, which
                // disables the memory check.
                if (recipePropertyJson.TryGetProperty("maximumMemoryMb", out var memoryJson))
                {
                    memoryLimitMb = memoryJson.GetInt32();
                }
            }

            using var process = new Process { StartInfo = startInfo };
            var stdout = new List<string>();
            var stderr = new List<string>();
            // The handlers run on other threads while the polling loop runs, so each list is
            // locked; null Data marks the end of a stream and is dropped.
            process.OutputDataReceived += (_, args) =>
            {
                if (args.Data == null) return;
                lock (stdout) stdout.Add(args.Data);
                _progress?.Report(new ProgressMessage(args.Data));
            };
            process.ErrorDataReceived += (_, args) =>
            {
                if (args.Data == null) return;
                lock (stderr) stderr.Add(args.Data);
                _progress?.Report(new ProgressMessage(args.Data));
            };
            // Handlers are attached before Start and reading begins right after it, so no early
            // output line is missed.
            if (!process.Start()) throw new InvalidOperationException("Failed to start the local BERT Python process.");
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The timeout covers only the remaining budget; the linked token fires on either
            // caller cancellation or that timeout.
            using var timeout = new CancellationTokenSource(processTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            var timedOut = false;
            try
            {
                // Polls about every 500 ms, checking cancellation, refreshing process data and
                // comparing private memory with the limit.
                while (!process.HasExited)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    process.Refresh();
                    // Example: a 2048 MiB limit gives 2048 * 1024 * 1024 = 2147483648 bytes; the
                    // long literals keep the product from overflowing int.
                    if (memoryLimitMb > 0 && process.PrivateMemorySize64 > memoryLimitMb * 1024L * 1024L)
                    {
                        // No publish happens on this path and the staging folder is deleted in
                        // finally, so the previously published output stays in place.
                        await KillAndWaitAsync(process).ConfigureAwait(false);
                        throw new InvalidOperationException($"Training exceeded the configured {memoryLimitMb} MiB RAM limit; previous model remains active.");
                    }
                    // A cancelled wait or delay just completes WhenAny without throwing; the next
                    // iteration's ThrowIfCancellationRequested raises it, or the loop ends if the
                    // process exited meanwhile.
                    await Task.WhenAny(process.WaitForExitAsync(linked.Token), Task.Delay(500, linked.Token)).ConfigureAwait(false);
                }
                // Wait for the redirected streams to reach their end so no output lines are lost.
                await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // A timeout, as opposed to caller cancellation, is returned as a failed result
                // with timedOut true rather than thrown.
                timedOut = true;
                await KillAndWaitAsync(process).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation kills the process tree and rethrows; finally still releases
                // the lock and removes staging.
                await KillAndWaitAsync(process).ConfigureAwait(false);
                throw;
            }
            // If the process did not exit within KillAndWaitAsync's wait, there is no exit code
            // and -1 is reported.
            var code = process.HasExited ? process.ExitCode : -1;
            // All three must hold; a zero exit code without result.json in staging still counts as
            // failure and nothing is published.
            var success = !timedOut && code == 0 && File.Exists(Path.Combine(stagingFolder, "result.json"));
            if (success)
            {
                // Done while the files are still in staging: any string in result.json under the
                // staging path is changed to point at the final folder, where it will live after
                // the rename.
                RewritePublishedResultPaths(stagingFolder, request.OutputFolder);
                // Written without a byte-order mark so the resume check's Trim and comparison read
                // the bare hex string.
                File.WriteAllText(Path.Combine(stagingFolder, ".request-sha256"), requestHash, new UTF8Encoding(false));
                // Only the caller token applies here; the process timeout no longer limits
                // publishing.
                await PublishDirectoryWithRetryAsync(stagingFolder, request.OutputFolder, cancellationToken).ConfigureAwait(false);
            }
            string stdoutText, stderrText;
            // Joined under the same locks the handlers use, in case an event is still being
            // delivered.
            lock (stdout) stdoutText = string.Join(Environment.NewLine, stdout);
            lock (stderr) stderrText = string.Join(Environment.NewLine, stderr);
            return new BertOptimizationProcessResult(success, timedOut, code, operationStopwatch.Elapsed,
                request.OutputFolder, stdoutText, stderrText);
        }
        finally
        {
            // Release only after a successful acquire; releasing a one-slot semaphore that is
            // already free throws SemaphoreFullException.
            if (hasSemaphore)
            {
                if (windowsGpuSemaphore is null) LinuxContainerGpuSemaphore.Release(); else windowsGpuSemaphore.Release();
            }
            // After a successful publish the staging folder was renamed away, so this removes only
            // failed or unpublished output. Errors are reported, not thrown, so they cannot
            // replace the returned result or the original exception.
            if (Directory.Exists(stagingFolder))
            {
                try
                {
                    Directory.Delete(stagingFolder, true);
                }
                catch (Exception cleanupError)
                {
                    _progress?.Report(new ProgressMessage($"Could not remove BERT staging folder '{stagingFolder}': {cleanupError.Message}"));
                }
            }
        }
    }

    /// <summary>
    /// Swaps staging into place with two renames: the old output moves to a backup, then staging
    /// takes its name. On an IO or access error, the backup is moved back if the output folder is
    /// missing, and the swap is retried up to 10 times with delays of 100 * 2^attempt ms (100, 200,
    /// … 25600 ms, about 51 s over nine waits).
    /// </summary>
    internal static async Task PublishDirectoryWithRetryAsync(string stagingFolder, string publishedFolder,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        // One backup name serves every attempt, so a backup left by a failed attempt can be
        // restored or reused by the next.
        var backupFolder = publishedFolder + ".previous-" + Guid.NewGuid().ToString("N");
        for (var attempt = 0; attempt < 10; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The old output is moved aside first because Directory.Move fails when the
                // destination exists. Between these two steps the output folder is absent.
                if (Directory.Exists(publishedFolder))
                {
                    // If this move succeeds and the next fails, the output folder is absent until
                    // the restore in the catch block runs.
                    Directory.Move(publishedFolder, backupFolder);
                }
                Directory.Move(stagingFolder, publishedFolder);
                // Failure to delete the backup is ignored because the new output is already
                // published.
                try { if (Directory.Exists(backupFolder)) Directory.Delete(backupFolder, true); } catch { }
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                lastError = error;
                try
                {
                    // Restores only when the backup exists and nothing took the published name,
                    // that is, when the first rename succeeded and the second failed.
                    if (Directory.Exists(backupFolder) && !Directory.Exists(publishedFolder))
                    {
                        Directory.Move(backupFolder, publishedFolder);
                    }
                }
                catch { }
                // No delay after the tenth failure; control falls through to the exception that
                // wraps the last error.
                if (attempt == 9)
                {
                    break;
                }
                var delay = TimeSpan.FromMilliseconds(100 * Math.Pow(2, attempt));
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        // Reached only after every attempt failed; cancellation exits earlier through
        // ThrowIfCancellationRequested or Task.Delay.
        throw new IOException($"Could not atomically publish BERT output '{publishedFolder}' after {10} attempts.", lastError);
    }

    /// <summary>
    /// Accepts a completed training output whose hash no longer matches because the source model
    /// lost its trainable weights. Mode must be "train"; the source folder must hold
    /// onnx/model.onnx and no weight files; and the output's model manifest must match the request
    /// on dataset hash, algorithm version, recipe, label lists, source path and recomputed split
    /// counts. The listed IO, JSON and argument exceptions yield false; other exception types
    /// propagate to RunAsync.
    /// </summary>
    internal static bool CanResumeCompletedTrainingWithPrunedSource(BertOptimizationProcessRequest request)
    {
        if (!request.Mode.Equals("train", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            using var requestDocument = JsonDocument.Parse(File.ReadAllText(request.RequestFile));
            var requestRoot = requestDocument.RootElement;
            if (!requestRoot.TryGetProperty("sourceModelPath", out var sourceModelJson) ||
                sourceModelJson.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(sourceModelJson.GetString()))
            {
                return false;
            }
            var sourceModelPath = sourceModelJson.GetString()!;
            if (!Directory.Exists(sourceModelPath) ||
                !File.Exists(Path.Combine(sourceModelPath, "onnx", "model.onnx")) ||
                HasTrainableWeights(sourceModelPath))
            {
                return false;
            }
            // This manifest comes from the completed output folder, not from the source model
            // folder.
            var sourceManifestPath = Path.Combine(request.OutputFolder, "model", "benchmark-manifest.json");
            var onnxModelPath = Path.Combine(request.OutputFolder, "model", "onnx", "model.onnx");
            if (!File.Exists(sourceManifestPath) || !File.Exists(onnxModelPath))
            {
                return false;
            }
            using var sourceManifestDocument = JsonDocument.Parse(File.ReadAllText(sourceManifestPath));
            var sourceRoot = sourceManifestDocument.RootElement;
            // The dataset hash is compared ignoring case and the algorithm version ordinally;
            // catalogLabels and activeLabels must match element by element in the same order.
            if (!TryEqualString(requestRoot, sourceRoot, "datasetHash", StringComparison.OrdinalIgnoreCase) ||
                !TryEqualString(sourceRoot, "algorithmVersion", CurrentAlgorithmVersion, StringComparison.Ordinal) ||
                !TryDeepEqual(requestRoot, sourceRoot, "recipe") ||
                !TryEqualStringArray(requestRoot, sourceRoot, "catalogLabels") ||
                !TryEqualStringArray(requestRoot, sourceRoot, "activeLabels"))
            {
                return false;
            }
            // The manifest must name the same source model folder, compared through
            // ClassBuilderModelLayout.PathsEqual.
            if (!sourceRoot.TryGetProperty("sourceModelPath", out var manifestSourceJson) ||
                manifestSourceJson.ValueKind != JsonValueKind.String ||
                !ClassBuilderModelLayout.PathsEqual(manifestSourceJson.GetString()!, sourceModelPath))
            {
                return false;
            }
            if (!requestRoot.TryGetProperty("documentsPath", out var documentsPathJson) ||
                documentsPathJson.ValueKind != JsonValueKind.String ||
                !File.Exists(documentsPathJson.GetString()!))
            {
                return false;
            }
            // Recomputes training, calibration and validation counts from the documents file to
            // compare with the counts stored at training time.
            var split = CountEffectiveTrainingDocuments(requestRoot, documentsPathJson.GetString()!);
            // Total, calibration and validation counts must all equal the recomputed ones before
            // the per-label map is checked.
            if (!sourceRoot.TryGetProperty("trainingDocuments", out var trainingCountJson) ||
                !trainingCountJson.TryGetInt32(out var manifestTrainingCount) ||
                manifestTrainingCount != split.TrainingCount ||
                !TryEqualInt(sourceRoot, "calibrationDocuments", split.CalibrationCount) ||
                !TryEqualInt(sourceRoot, "validationDocuments", split.ValidationCount) ||
                !sourceRoot.TryGetProperty("trainingDocumentsByLabel", out var countsJson) ||
                countsJson.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Checks every expected label against the manifest; the All call below checks the
            // reverse, so the manifest may hold no extra label either.
            foreach (var expected in split.TrainingByLabel)
            {
                if (!countsJson.TryGetProperty(expected.Key, out var actualJson) ||
                    !actualJson.TryGetInt32(out var actualCount) ||
                    actualCount != expected.Value)
                {
                    return false;
                }
            }
            return countsJson.EnumerateObject().All(property =>
                split.TrainingByLabel.TryGetValue(property.Name, out var expectedCount) &&
                property.Value.TryGetInt32(out var observedCount) &&
                expectedCount == observedCount);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a completed prediction whose hash no longer matches because the model lost its
    /// trainable weights. Mode must be "predict"; the model folder needs onnx/model.onnx, no weight
    /// files and a manifest with the current algorithm version. The stored result must report
    /// success in predict mode with one prediction per input document, each with the same expected
    /// label and a Top-N list at least as long as requested.
    /// </summary>
    internal static bool CanResumeCompletedPredictionWithPrunedModel(BertOptimizationProcessRequest request)
    {
        if (!request.Mode.Equals("predict", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            using var requestDocument = JsonDocument.Parse(File.ReadAllText(request.RequestFile));
            var requestRoot = requestDocument.RootElement;
            if (!requestRoot.TryGetProperty("modelPath", out var modelPathJson) ||
                modelPathJson.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(modelPathJson.GetString()))
            {
                return false;
            }
            var modelPath = modelPathJson.GetString()!;
            if (!Directory.Exists(modelPath) ||
                !File.Exists(Path.Combine(modelPath, "onnx", "model.onnx")) ||
                HasTrainableWeights(modelPath))
            {
                return false;
            }
            var manifestPath = Path.Combine(modelPath, "benchmark-manifest.json");
            if (!File.Exists(manifestPath))
            {
                return false;
            }
            using var manifestDocument = JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (!TryEqualString(manifestDocument.RootElement, "algorithmVersion", CurrentAlgorithmVersion, StringComparison.Ordinal))
            {
                return false;
            }
            if (!requestRoot.TryGetProperty("documentsPath", out var documentsPathJson) ||
                documentsPathJson.ValueKind != JsonValueKind.String ||
                !File.Exists(documentsPathJson.GetString()!))
            {
                return false;
            }
            // Maps document id to label; a blank or repeated id or a blank label throws
            // JsonException, which becomes false below.
            var expected = ReadPredictionDocumentLabels(documentsPathJson.GetString()!, "label");
            if (expected.Count == 0)
            {
                return false;
            }
            var resultPath = Path.Combine(request.OutputFolder, "result.json");
            var predictionsPath = Path.Combine(request.OutputFolder, "predictions.jsonl");
            if (!File.Exists(resultPath) || !File.Exists(predictionsPath))
            {
                return false;
            }
            using var resultDocument = JsonDocument.Parse(File.ReadAllText(resultPath));
            var resultRoot = resultDocument.RootElement;
            // "success" must be the JSON literal true, and predictionCount must equal the number
            // of input documents.
            if (!resultRoot.TryGetProperty("success", out var successJson) ||
                successJson.ValueKind != JsonValueKind.True ||
                !TryEqualString(resultRoot, "mode", "predict", StringComparison.OrdinalIgnoreCase) ||
                !TryEqualInt(resultRoot, "predictionCount", expected.Count))
            {
                return false;
            }
            // A missing or non-integer topN gives 0, which turns off the Top-N length check for
            // stored predictions.
            var topN = requestRoot.TryGetProperty("topN", out var topNJson) && topNJson.TryGetInt32(out var topNValue) ? topNValue : 0;
            var predictions = ReadPredictionDocumentLabels(predictionsPath, "expectedLabel", topN);
            // Equal counts plus every expected id being found means both maps hold the same ids,
            // each with an ordinally equal label.
            return expected.Count == predictions.Count && expected.All(item =>
                predictions.TryGetValue(item.Key, out var actualLabel) &&
                string.Equals(item.Value, actualLabel, StringComparison.Ordinal));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Looks only at the top level of the model folder; files in subfolders such as onnx are not
    /// counted as trainable weights.
    /// </summary>
    private static bool HasTrainableWeights(string modelFolder) =>
        Directory.EnumerateFiles(modelFolder, "model*.safetensors", SearchOption.TopDirectoryOnly).Any() ||
        Directory.EnumerateFiles(modelFolder, "pytorch_model*.bin", SearchOption.TopDirectoryOnly).Any();

    /// <summary>
    /// Reads JSON Lines, skipping blank lines. When requiredTopN is above zero, each line must also
    /// carry a "topN" array with at least that many entries.
    /// </summary>
    private static Dictionary<string, string> ReadPredictionDocumentLabels(string path, string labelPropertyName,
        int requiredTopN = 0)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            var id = root.GetProperty("id").GetString();
            var label = root.GetProperty(labelPropertyName).GetString();
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label) || !values.TryAdd(id, label))
            {
                throw new JsonException("BERT prediction documents require unique ids and labels.");
            }
            // Example: with requiredTopN 3, a line whose "topN" array has two entries throws and
            // the resume check fails.
            if (requiredTopN > 0 &&
                (!root.TryGetProperty("topN", out var topNJson) ||
                 topNJson.ValueKind != JsonValueKind.Array ||
                 topNJson.GetArrayLength() < requiredTopN))
            {
                throw new JsonException("Stored BERT prediction Top-N is incomplete.");
            }
        }
        return values;
    }

    /// <summary>
    /// Both objects must have the property as a string; if it is missing on either side, even on
    /// both, the result is false.
    /// </summary>
    private static bool TryEqualString(JsonElement left, JsonElement right, string propertyName,
        StringComparison comparison) =>
        left.TryGetProperty(propertyName, out var leftValue) &&
        right.TryGetProperty(propertyName, out var rightValue) &&
        leftValue.ValueKind == JsonValueKind.String &&
        rightValue.ValueKind == JsonValueKind.String &&
        string.Equals(leftValue.GetString(), rightValue.GetString(), comparison);

    /// <summary>
    /// False when the property is missing or not a string, so an absent value never equals the
    /// expected one.
    /// </summary>
    private static bool TryEqualString(JsonElement value, string propertyName, string expected,
        StringComparison comparison) =>
        value.TryGetProperty(propertyName, out var actual) &&
        actual.ValueKind == JsonValueKind.String &&
        string.Equals(actual.GetString(), expected, comparison);

    /// <summary>
    /// Both sides must have the property; each raw value is parsed into a JsonNode and compared
    /// structurally with JsonNode.DeepEquals.
    /// </summary>
    private static bool TryDeepEqual(JsonElement left, JsonElement right, string propertyName)
    {
        if (!left.TryGetProperty(propertyName, out var leftValue) ||
            !right.TryGetProperty(propertyName, out var rightValue))
        {
            return false;
        }
        return JsonNode.DeepEquals(JsonNode.Parse(leftValue.GetRawText()), JsonNode.Parse(rightValue.GetRawText()));
    }

    /// <summary>
    /// Both properties must be arrays of the same length with ordinally equal strings at each
    /// position.
    /// </summary>
    private static bool TryEqualStringArray(JsonElement left, JsonElement right, string propertyName)
    {
        if (!left.TryGetProperty(propertyName, out var leftValue) ||
            !right.TryGetProperty(propertyName, out var rightValue) ||
            leftValue.ValueKind != JsonValueKind.Array ||
            rightValue.ValueKind != JsonValueKind.Array)
        {
            return false;
        }
        var leftValues = leftValue.EnumerateArray().Select(item => item.GetString()).ToArray();
        var rightValues = rightValue.EnumerateArray().Select(item => item.GetString()).ToArray();
        return leftValues.SequenceEqual(rightValues, StringComparer.Ordinal);
    }

    /// <summary>
    /// Recomputes split counts from the documents file. Lines with split "calibration" are counted;
    /// lines with split "train" are grouped by label; every other split, or none, is skipped. When
    /// the recipe sets separateValidationAndCalibration, each label with at least two training
    /// documents gives round(count * 0.20) to validation, at least 1 and at most count - 1. Catalog
    /// labels without training documents are added with zero.
    /// </summary>
    private static TrainingSplitCounts CountEffectiveTrainingDocuments(JsonElement requestRoot, string documentsPath)
    {
        // Ids are stored in lists, not sets, so a repeated id under one label is counted twice.
        var byLabel = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var calibrationCount = 0;
        foreach (var line in File.ReadLines(documentsPath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            using var documentJson = JsonDocument.Parse(line);
            var label = documentJson.RootElement.GetProperty("label").GetString();
            if (string.IsNullOrWhiteSpace(label))
            {
                throw new JsonException("A BERT training document has no label.");
            }
            // The label is read before this split check, so every non-blank line needs a non-blank
            // label, even one that is later skipped.
            var split = documentJson.RootElement.TryGetProperty("split", out var splitJson) ? splitJson.GetString() : null;
            if (string.Equals(split, "calibration", StringComparison.Ordinal))
            {
                calibrationCount++;
                continue;
            }
            if (!string.Equals(split, "train", StringComparison.Ordinal))
            {
                continue;
            }
            // An id is required only for training lines.
            var id = documentJson.RootElement.GetProperty("id").GetString();
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new JsonException("A BERT training document has no id.");
            }
            if (!byLabel.TryGetValue(label, out var identifiers))
            {
                byLabel[label] = identifiers = new(); 
            }
            identifiers.Add(id);
        }
        // Only the JSON literal true enables the validation holdout; any other value or a missing
        // recipe keeps every training document in training.
        var separateValidation = requestRoot.TryGetProperty("recipe", out var recipe) &&
                                 recipe.TryGetProperty("separateValidationAndCalibration", out var value) &&
                                 value.ValueKind == JsonValueKind.True;
        var validationCount = 0;
        var byCount = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in byLabel.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            var count = item.Value.Count;
            var validationItems = 0;
            if (separateValidation && count >= 2)
            {
                // Examples: 2 documents give round(0.4) = 0, raised to 1; 12 give round(2.4) = 2;
                // 13 give round(2.6) = 3; training keeps 1, 10 and 10.
                validationItems = Math.Min(count - 1, Math.Max(1, (int)Math.Round(count * 0.20, MidpointRounding.ToEven)));
            }
            validationCount += validationItems;
            byCount[item.Key] = count - validationItems;
        }
        // Catalog labels without training documents enter the map with 0, so the stored per-label
        // map must list them with 0 as well.
        if (requestRoot.TryGetProperty("catalogLabels", out var catalogLabels) &&
            catalogLabels.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in catalogLabels.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && !byCount.ContainsKey(item.GetString()!))
                {
                    byCount[item.GetString()!] = 0;
                }
            }
        }
        return new TrainingSplitCounts(byCount.Values.Sum(), calibrationCount, validationCount, byCount);
    }

    private static bool TryEqualInt(JsonElement value, string propertyName, int expected) =>
        value.TryGetProperty(propertyName, out var actual) && actual.TryGetInt32(out var count) && count == expected;

    /// <summary>
    /// Streams SHA-256 over the request file and the script, then the documents file if it exists,
    /// then identity files for each of baseModelPath, sourceModelPath and modelPath that names an
    /// existing folder; the result is lowercase hex.
    /// </summary>
    private static string ComputeRequestHash(string requestFile, string scriptFile)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendFile(hash, requestFile);
        AppendFile(hash, scriptFile);
        // Paths from the request decide which extra files join the hash, so editing a referenced
        // document or model file changes the hash even when the request text stays the same.
        using (var document = JsonDocument.Parse(File.ReadAllText(requestFile)))
        {
            if (document.RootElement.TryGetProperty("documentsPath", out var documentsPath)
                && documentsPath.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(documentsPath.GetString()) && File.Exists(documentsPath.GetString()!))
            {
                AppendFile(hash, documentsPath.GetString()!);
            }
            // Fixed order, so one folder named under two properties is hashed twice, in a stable
            // way.
            foreach (var propertyName in new[] { "baseModelPath", "sourceModelPath", "modelPath" })
            {
                if (document.RootElement.TryGetProperty(propertyName, out var pathJson)
                    && pathJson.ValueKind == JsonValueKind.String && Directory.Exists(pathJson.GetString()!))
                {
                    AppendModelIdentity(hash, pathJson.GetString()!);
                }
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes config.json, benchmark-manifest.json and tokenizer.json when present, then one
    /// weights file; the ONNX model is not part of this identity.
    /// </summary>
    private static void AppendModelIdentity(IncrementalHash hash, string modelFolder)
    {
        foreach (var file in new[] { "config.json", "benchmark-manifest.json", "tokenizer.json" })
        {
            var path = Path.Combine(modelFolder, file);
            if (File.Exists(path))
            {
                AppendFile(hash, path);
            }
        }
        // model.safetensors takes priority and pytorch_model.bin is used only if it is missing; a
        // folder with neither contributes only the metadata files.
        var weights = Path.Combine(modelFolder, "model.safetensors");
        if (!File.Exists(weights))
        {
            weights = Path.Combine(modelFolder, "pytorch_model.bin");
        }
        if (File.Exists(weights))
        {
            AppendFile(hash, weights);
        }
    }

    /// <summary>
    /// Each file is prefixed with its bare file name, so renaming a file changes the hash but
    /// moving it to another folder does not.
    /// </summary>
    private static void AppendFile(IncrementalHash hash, string path)
    {
        // Data is read in 128 KiB chunks so large model files never need to fit in memory whole.
        hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(path)));
        using var stream = File.OpenRead(path);
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            hash.AppendData(buffer, 0, read);
        }
    }

    /// <summary>Updates path strings that referenced the staging folder before the atomic publish rename.</summary>
    internal static void RewritePublishedResultPaths(string stagingFolder, string publishedFolder)
    {
        // A missing result is left alone; RunAsync calls this only after confirming the file
        // exists.
        var resultPath = Path.Combine(stagingFolder, "result.json");
        if (!File.Exists(resultPath))
        {
            return;
        }
        // A document that is the JSON literal null parses to null and is rejected here.
        var node = JsonNode.Parse(File.ReadAllText(resultPath)) ?? throw new InvalidDataException($"BERT result is empty: '{resultPath}'.");
        RewriteNode(node);
        // The file is rewritten indented and without a byte-order mark, so original formatting and
        // whitespace are not preserved.
        File.WriteAllText(resultPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));

        // Walks objects and arrays recursively; a string value is replaced when
        // ClassBuilderModelLayout.TryReplacePathPrefix reports a rewrite of the staging prefix,
        // and every other value is searched further.
        void RewriteNode(JsonNode? current)
        {
            if (current is JsonObject obj)
            {
                // Entries are copied with ToArray first because assigning obj[key] during
                // enumeration would break the enumerator.
                foreach (var keyValue in obj.ToArray())
                {
                    if (keyValue.Value is JsonValue value && value.TryGetValue<string>(out var text) &&
                        ClassBuilderModelLayout.TryReplacePathPrefix(text, stagingFolder, publishedFolder, out var replaced))
                    {
                        obj[keyValue.Key] = replaced;
                    }
                    else
                    {
                        RewriteNode(keyValue.Value);
                    }
                }
                return;
            }
            if (current is JsonArray array)
            {
                for (var index = 0; index < array.Count; index++)
                {
                    if (array[index] is JsonValue value && value.TryGetValue<string>(out var text) &&
                        ClassBuilderModelLayout.TryReplacePathPrefix(text, stagingFolder, publishedFolder, out var replaced))
                    {
                        array[index] = replaced;
                    }
                    else
                    {
                        RewriteNode(array[index]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Waits in 250 ms slices so cancellation is checked between them; each WaitOne blocks a thread
    /// for its slice. Semaphore has no thread affinity, so the Release in RunAsync's finally may
    /// run on another thread after the awaits.
    /// </summary>
    private static async Task<bool> WaitForSemaphoreAsync(Semaphore semaphore, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.StartNew();
        while (started.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The last slice may start just before the timeout and overrun it by up to 250 ms.
            if (semaphore.WaitOne(TimeSpan.FromMilliseconds(250))) return true;
            await Task.Yield();
        }
        return false;
    }

    /// <summary>
    /// Kills the whole process tree and waits up to maximumWait, 30 seconds by default; returns
    /// whether the process has exited and never throws from the kill or the wait.
    /// </summary>
    internal static async Task<bool> KillAndWaitAsync(Process process, TimeSpan? maximumWait = default)
    {
        // Errors from Kill are ignored, for example when the process exited between the check and
        // the call.
        try { if (!process.HasExited) process.Kill(true); } catch { }
        try
        {
            // If the wait times out, its cancellation exception is swallowed and the HasExited
            // check below decides the result.
            using var timeout = new CancellationTokenSource(maximumWait ?? TimeSpan.FromSeconds(30));
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch { }
        return process.HasExited;
    }

    /// <summary>
    /// Split counts rebuilt from the documents file; TrainingByLabel holds training counts after
    /// the validation holdout, including zero entries for catalog labels.
    /// </summary>
    private sealed record TrainingSplitCounts(int TrainingCount, int CalibrationCount, int ValidationCount,
        Dictionary<string, int> TrainingByLabel);
}
