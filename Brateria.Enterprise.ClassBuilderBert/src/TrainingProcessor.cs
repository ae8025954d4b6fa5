/*
 * Runs one training cycle for a text classification model. It builds and splits a labelled
 * dataset, writes it out as CSV files with manifests, and moves the source files it used into a
 * new numbered batch folder. It then runs an embedded Python training script through Python.NET
 * and records the script's metrics in a JSON manifest inside the new model folder. ProcessModel
 * must call BuildCsvForModel before TrainModel, because the script reads its CSVs from
 * settings.CsvTrainingFolderPath. After training, the new folder may be converted to ONNX in the
 * same Python scope, and is then passed with the active model folder to SwapFolders.
 */
using Brateria.Enterprise.ClassBuilderBert.Manifests;
using Brateria.Enterprise.ClassBuilderBert.Training;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures;
using Python.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Brateria.Enterprise.ClassBuilderBert
{
   /// <summary>
   /// Holds only the options and progress sink given at construction; every status, warning and
   /// error leaves the class through that sink.
   /// </summary>
   public class TrainingProcessor
   {
      private readonly ClassBuilderBertOptions _options;
      private readonly IProgress<ProgressMessage> _progress;

      /// <summary>
      /// Stays false when the two-argument constructor is used.
      /// </summary>
      private readonly bool _isRunAsService;

      /// <summary>
      /// Both constructors assign the static Global.ExecutingAssembly, so creating any instance
      /// changes that value for all other code in the process.
      /// </summary>
      public TrainingProcessor(IProgress<ProgressMessage> progress, ClassBuilderBertOptions options)
      {
         _progress = progress;
         _options = options;

         // Executing Assembly
         Global.ExecutingAssembly = ExecutingAssembly.Service;
      }

      public TrainingProcessor(bool isRunAsService, IProgress<ProgressMessage> progress, ClassBuilderBertOptions options)
      {
         _progress = progress;
         _options = options;

         _isRunAsService = isRunAsService;

         // Executing Assembly
         Global.ExecutingAssembly = ExecutingAssembly.Service;
      }

      /// <summary>
      /// Every exception from either step is caught and reported as an Error progress message
      /// instead of being rethrown, so callers learn of a failure only through progress. If
      /// BuildCsvForModel throws, TrainModel is never reached.
      /// </summary>
      public void ProcessModel(ModelSettings settings)
      {
         try
         {
            _progress.Report(new ProgressMessage($"Processing model: {settings.ActiveModelFolder}"));

            BuildCsvForModel(settings);
            TrainModel(settings);

            _progress.Report(new ProgressMessage($"Training completed for model: {settings.ActiveModelFolder}."));
         }
         catch (Exception ex)
         {
            _progress.Report(new ProgressMessage($"Error training model {settings.ActiveModelFolder}: {ex.Message}", 0, ProgressTypes.Error));
         }
      }

      private void BuildCsvForModel(ModelSettings settings)
      {
         // Build + split
         TrainingDatasetBuilder builder = new TrainingDatasetBuilder(_progress, _options);
         // The build result supplies all rows, the train, validation and test splits, the excluded
         // labels and per-label counts. master.csv is sorted by label ignoring case, while the
         // three split files keep the builder's order.
         TrainingDatasetBuilder.BuildResult build = builder.Build(settings);

         // Write CSV files
         string iterationFolder = TrainingDatasetWriter.WriteCsvFiles(
             settings.CsvTrainingFolderPath,
             new (string, IEnumerable<(string, string)>)[]
             {
                 ("master.csv", build.Rows.OrderBy(r => r.Label, StringComparer.OrdinalIgnoreCase).Select(r => (r.Label, r.Text))),
                 ("train.csv", build.TrainRows.Select(r => (r.Label, r.Text))),
                 ("val.csv", build.ValidationRows.Select(r => (r.Label, r.Text))),
                 ("test.csv", build.TestRows.Select(r => (r.Label, r.Text)))
             });

         // Batch folder for traceability
         string batchFolder = BertFileSystemManager.CreateNextNumberedFolder(settings.BatchFolderPath, "batch_");

         // Manifests
         TrainingManifestsWriter.WriteIterationManifest(
             iterFolder: iterationFolder,
             newestBatchfolderName: batchFolder,
             excludedLabels: build.ExcludedLabels,
             totalRows: build.Rows.Count,
             trainTotal: build.TrainRows.Count,
             valTotal: build.ValidationRows.Count,
             testTotal: build.TestRows.Count,
             totalLabels: build.ByLabelTotal.Count,
             perLabel: build.ByLabelSplit);

         // Move only the selected, categorized source files into batch
         try
         {
            // A failed move is only reported and not rethrown, so the batch manifest below is
            // still written for a batch folder that may lack some of its files.
            BertFileSystemManager.MoveSelectedFilesToBatch(settings.TrainingDataFolderPath, batchFolder, build.Rows);
         }
         catch (Exception ex)
         {
            _progress.Report(new ProgressMessage(
                $"Failed to move selected training files. Batch='{batchFolder}', TrainingData='{settings.TrainingDataFolderPath}'. Error: {ex.Message}",
                0,
                ProgressTypes.Error));
         }

         TrainingManifestsWriter.WriteBatchManifest(batchFolder);

         // Report what was created
         _progress.Report(new ProgressMessage($"Dataset files written to model folder:"));
         // Each share is divided by the total row count, e.g. 800 train rows of 1000 gives 80.0%.
         // With zero rows, the double division yields NaN rather than throwing.
         _progress.Report(new ProgressMessage($"   train.csv: {build.TrainRows.Count} rows ({((double)build.TrainRows.Count / build.Rows.Count) * 100:F1}%)"));
         _progress.Report(new ProgressMessage($"   val.csv: {build.ValidationRows.Count} rows ({((double)build.ValidationRows.Count / build.Rows.Count) * 100:F1}%)"));
         _progress.Report(new ProgressMessage($"   test.csv: {build.TestRows.Count} rows ({((double)build.TestRows.Count / build.Rows.Count) * 100:F1}%)"));

         if (_options.VerboseLogging)
         {
            _progress.Report(new ProgressMessage("Per-label distribution:"));
         }
      }

      /// <summary>
      /// Public, so it can run without BuildCsvForModel, but it then trains on whatever CSVs
      /// already sit under settings.CsvTrainingFolderPath.
      /// </summary>
      public void TrainModel(ModelSettings settings)
      {
         // Prepare output folder in python code to avoid writing to NVME / SSD all the time.
         string modelOutputFolder = BertFileSystemManager.GetNextNumberedFolder(settings.ModelRootFolder, "model_");

         // Execute Python code using embedded Python
         using (Py.GIL())
         {
            // The variables set here become globals of the script. After Exec, the code reads
            // result_labels, cleanup_success, training_time_seconds, training_metrics and best_T
            // from the same scope, so the script must define all of them. A missing one makes Get
            // throw, which ends the run in ProcessModel's catch.
            using (PyModule scope = Py.CreateScope())
            {
               // Pass data to Python
               scope.Set("model_to_train", settings.ActiveModelFolder.ToPython());
               scope.Set("training_data_folder", settings.CsvTrainingFolderPath.ToPython());
               scope.Set("output_path", modelOutputFolder.ToPython());
               scope.Set("cleanup_checkpoints", settings.CleanupCheckpoints.ToPython());
               scope.Set("training_chunks", settings.TrainingChunks.ToPython());
               scope.Set("test_val_chunks", settings.TestValChunks.ToPython());
               // Lets the script stream status lines back through the progress sink while it runs;
               // empty or whitespace-only messages are dropped.
               scope.Set("progress_report", new Action<string>(msg =>
               {
                  if (!string.IsNullOrWhiteSpace(msg))
                     _progress.Report(new ProgressMessage(msg));
               }).ToPython());

               // Read and execute Python script
               string scriptPath = Path.Combine(AppContext.BaseDirectory, "scripts/trainer.py");
               // The script is loaded from the scripts folder under the application base directory
               // on every call, so it must be deployed alongside the binaries.
               string pythonData = File.ReadAllText(scriptPath);
               scope.Exec(pythonData);

               // Get results from Python
               dynamic pythonResults = scope.Get("result_labels");
               string[] results = pythonResults.As<string[]>();

               dynamic pythonCleanupResult = scope.Get("cleanup_success");
               bool cleanupSuccess = pythonCleanupResult.As<bool>();

               dynamic trainingTimeResult = scope.Get("training_time_seconds");
               double trainingTimeSeconds = trainingTimeResult.As<double>();

               dynamic metricsResult = scope.Get("training_metrics");
               // Each of these keys must exist in the metrics dictionary and convert to double,
               // otherwise the run aborts before any manifest is written.
               double evalLoss = (double)metricsResult["eval_loss"];
               double evalMacroF1 = (double)metricsResult["eval_macro_f1"];
               double evalRuntime = (double)metricsResult["eval_runtime"];
               double evalSamplesPerSecond = (double)metricsResult["eval_samples_per_second"];
               double evalStepsPerSecond = (double)metricsResult["eval_steps_per_second"];
               double epoch = (double)metricsResult["epoch"];

               dynamic bestTResult = scope.Get("best_T");
               // Relies on the dynamic conversion of the Python value to double.
               double bestT = bestTResult;

               // -----------------------------
               // Capture per-label metrics
               // -----------------------------
               List<LabelMetrics>? perClassDict = null;
               AggregateMetrics? macroAvgDict = null;
               AggregateMetrics? weightedAvgDict = null;

               try
               {
                  // A missing eval_per_label key raises a PythonException, which the first catch
                  // below swallows silently, leaving the per-label list and both averages null.
                  if ((object)metricsResult["eval_per_label"] != null)
                  {
                     // Convert dictionary → JSON string in Python
                     dynamic json = Py.Import("json");
                     // Serialising the nested Python dictionary to JSON avoids converting each
                     // Python object by hand; ensure_ascii false keeps non-ASCII label names
                     // unescaped.
                     string dictJson = json.dumps(metricsResult["eval_per_label"], ensure_ascii: false).As<string>();

                     // Parse JSON in C#
                     using JsonDocument doc = JsonDocument.Parse(dictJson);

                     // A root that is not a JSON object leaves all three results null.
                     if (doc.RootElement.ValueKind == JsonValueKind.Object)
                     {
                        perClassDict = new List<LabelMetrics>();

                        foreach (var labelProp in doc.RootElement.EnumerateObject())
                        {
                           string label = labelProp.Name;
                           JsonElement obj = labelProp.Value;

                           // sklearn sometimes includes "accuracy": 0.97 (a number) => skip
                           if (string.Equals(label, "accuracy", StringComparison.OrdinalIgnoreCase))
                              continue;

                           // The "macro avg" and "weighted avg" entries of a classification report
                           // are aggregates, not labels, so they are stored separately.
                           if (string.Equals(label, "macro avg", StringComparison.OrdinalIgnoreCase))
                           {
                              macroAvgDict = TryReadAggregate(obj);
                              continue;
                           }

                           if (string.Equals(label, "weighted avg", StringComparison.OrdinalIgnoreCase))
                           {
                              weightedAvgDict = TryReadAggregate(obj);
                              continue;
                           }

                           // An entry missing any of its four fields is skipped rather than
                           // failing the whole capture.
                           LabelMetrics row = TryReadLabelMetrics(label, obj);
                           if (row != null)
                              perClassDict.Add(row);
                        }

                        // An empty list is turned into null, so the manifest records null instead
                        // of an empty array.
                        if (perClassDict.Count == 0)
                           perClassDict = null;
                     }
                  }
               }
               catch (PythonException)
               {
                  // just don't crash the whole run if this fails
               }
               catch (Exception ex)
               {
                  _progress.Report(new ProgressMessage($"Warning: failed to capture per-label metrics: {ex.Message}"));
               }

               // ---------------------------
               // Create and write model manifest
               // ---------------------------
               List<string> batchNumbers = Directory.GetDirectories(settings.CsvTrainingFolderPath).ToList();

               // IterationsUsed gets the full path of every subfolder under the CSV training
               // folder, not only the iteration written for this run.
               ModelManifest modelManifest  = new ModelManifest
               {
                  Model = modelOutputFolder,
                  CreatedUtc = DateTime.UtcNow,
                  IterationsUsed = batchNumbers,
                  Training = new TrainingInfo
                  {
                     TrainingTimeSeconds = trainingTimeSeconds,
                     TrainingTimeMinutes = trainingTimeSeconds / 60.0
                  },
                  Evaluation = new EvaluationInfo
                  {
                     Metrics = new Dictionary<string, double>
                     {
                        ["loss"] = evalLoss,
                        ["macro_f1"] = evalMacroF1,
                        ["runtime"] = evalRuntime,
                        ["samples_per_second"] = evalSamplesPerSecond,
                        ["steps_per_second"] = evalStepsPerSecond,
                        ["epoch"] = epoch,
                        ["best_T"] = bestT
                     },
                     PerLabel = perClassDict,
                     MacroAvg = macroAvgDict,
                     WeightedAvg = weightedAvgDict
                  }
               };

               // The manifest is written before ONNX conversion and the folder swap.
               // File.WriteAllText throws if modelOutputFolder does not exist by this point, which
               // only the script can ensure.
               JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
               string manifestJson = JsonSerializer.Serialize(modelManifest, options);
               string manifestPath = Path.Combine(modelOutputFolder, "manifest.json");
               File.WriteAllText(manifestPath, manifestJson);

               _progress.Report(new ProgressMessage("Training finished. Categories:"));
               // The null-forgiving operator assumes the script set result_labels to a non-null
               // sequence convertible to string[].
               foreach (string label in results!)
               {
                  _progress.Report(new ProgressMessage($" - {label}"));
               }

               // Report cleanup status
               if (settings.CleanupCheckpoints)
               {
                  // A false cleanup result is reported as no checkpoints found; nothing is
                  // reported when cleanup is disabled.
                  if (cleanupSuccess)
                  {
                     _progress.Report(new ProgressMessage("Checkpoint folders cleaned up successfully"));
                  }
                  else
                  {
                     _progress.Report(new ProgressMessage("No checkpoint folders found to clean up"));
                  }
               }

               // Onnx conversion and moving files around
               if (settings.ConvertToOnnx)
               {
                  _progress.Report(new ProgressMessage("Starting ONNX converter now..."));

                  OnnxConverter onnxConversion = new OnnxConverter(_progress, _options.VerboseLogging);
                  // Conversion reuses the live scope, so it runs while the interpreter lock is
                  // still held and can see the script's globals.
                  var onnxConversionFoldersAndFiles = onnxConversion.ConvertToOnnx(scope, modelOutputFolder);
               }
               
               try
               {
                  // A failed swap is only reported, so the new model stays in its numbered folder
                  // while the run still ends as completed.
                  BertFileSystemManager.SwapFolders(settings.ActiveModelFolder, modelOutputFolder);
               }
               catch (Exception ex)
               {
                  _progress.Report(new ProgressMessage(
                      $"Failed to swap folders. Model='{modelOutputFolder}', ActiveModel='{settings.ActiveModelFolder}'. Error: {ex.Message}",
                      0,
                      ProgressTypes.Error));
               }
            }
         }
      }


      /// <summary>
      /// Read per-label metrics object.
      /// </summary>
      private static LabelMetrics TryReadLabelMetrics(string label, JsonElement el)
      {
         // Precision, recall, f1-score and support must all be present and numeric; if any one
         // fails, null is returned and the caller drops the label. Support is kept as a double.
         if (el.ValueKind != JsonValueKind.Object)
            return null;

         if (!TryGetDouble(el, "precision", out double p))
            return null;
         if (!TryGetDouble(el, "recall", out double r))
            return null;
         if (!TryGetDouble(el, "f1-score", out double f1))
            return null;
         if (!TryGetDouble(el, "support", out double s))
            return null;

         return new LabelMetrics
         {
            Label = label,
            Precision = p,
            Recall = r,
            F1 = f1,
            Support = s
         };
      }

      /// <summary>
      /// Uses the same all-or-nothing rule as TryReadLabelMetrics, but carries no label.
      /// </summary>
      private static AggregateMetrics TryReadAggregate(JsonElement el)
      {
         if (el.ValueKind != JsonValueKind.Object)
            return null;

         if (!TryGetDouble(el, "precision", out double p))
            return null;
         if (!TryGetDouble(el, "recall", out double r))
            return null;
         if (!TryGetDouble(el, "f1-score", out double f1))
            return null;
         if (!TryGetDouble(el, "support", out double s))
            return null;

         return new AggregateMetrics
         {
            Precision = p,
            Recall = r,
            F1 = f1,
            Support = s
         };
      }

      /// <summary>
      /// Returns false with value 0 when the property is missing or has any kind other than number
      /// or string. Strings are parsed with the invariant culture, so "0.95" gives 0.95 whatever
      /// the machine locale, and exponent forms such as "1e-3" are accepted.
      /// </summary>
      private static bool TryGetDouble(JsonElement obj, string name, out double value)
      {
         value = 0;

         if (!obj.TryGetProperty(name, out var prop))
            return false;

         // sklearn metrics can be strings or numbers
         return prop.ValueKind switch
         {
            JsonValueKind.Number => prop.TryGetDouble(out value),
            JsonValueKind.String => double.TryParse(prop.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value),
            _ => false
         };
      }
   }
}
