/*
 * Reads a test suite definition from a JSON file with Newtonsoft.Json and writes it back. Load
 * rejects any schema version other than 3 and then validates the definition. After that it
 * rewrites every relative folder and file path so it is resolved against the folder that holds the
 * suite file. Save validates first, creates the target folder, and writes indented JSON. A
 * definition returned by Load holds absolute paths, so saving it writes those absolute paths back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ClassBuilderBert;
using Newtonsoft.Json;

namespace Brateria.Enterprise.TestSuite
{
	public static class TestSuiteDefinitionSerializer
	{
		/// <summary>
		/// Enums are written and read by name. Replace makes deserialized collections overwrite any
		/// default-initialized ones instead of being appended to them. No $type metadata is read or
		/// written.
		/// </summary>
		private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
		{
			Formatting = Formatting.Indented,
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			DefaultValueHandling = DefaultValueHandling.Include,
			TypeNameHandling = TypeNameHandling.None,
			Converters =
			{
				new Newtonsoft.Json.Converters.StringEnumConverter(),
			},
		};
		public static TestSuiteDefinition Load(string path)
		{
			if (!File.Exists(path)) throw new FileNotFoundException("Test suite file not found: " + path, path);

			var json = File.ReadAllText(path);
			var result = Newtonsoft.Json.JsonConvert.DeserializeObject<TestSuiteDefinition>(json, SerializerSettings)
				?? throw new InvalidOperationException("Could not deserialize test suite file: " + path);
			// The version check runs before Validate, so a file with an older schema fails with a
			// version message instead of a validation error.
			if (result.SchemaVersion != 3)
			{
				throw new InvalidOperationException($"Unsupported test suite schema version {result.SchemaVersion}. Expected 3; legacy suites are not migrated.");
			}
			// Validation runs on the raw values, before any path below is resolved.
			result.Validate();
			result.Source.RootFolder = ResolveRelativeFolder(path, result.Source.RootFolder);
			result.Source.DocumentFiles = ResolveRelativeFiles(path, result.Source.DocumentFiles);
			result.WorkingFolder = ResolveRelativeFolder(path, result.WorkingFolder);
			result.OutputFolder = ResolveRelativeFolder(path, result.OutputFolder);
			result.Golden.Folder = ResolveRelativeFolder(path, result.Golden.Folder);
			result.Golden.DocumentFiles = ResolveRelativeFiles(path, result.Golden.DocumentFiles);
			if (result.Benchmark != null)
			{
				// The benchmark and BERT optimization sections are optional, so their paths are
				// resolved only when the section is present.
				result.Benchmark.ModelSnapshotPath = ResolveRelativeFolder(path, result.Benchmark.ModelSnapshotPath);
				result.Benchmark.ReferenceDatasetManifestPath = ResolveRelativeFolder(path, result.Benchmark.ReferenceDatasetManifestPath);
				result.Benchmark.ReferenceStreamManifestPath = ResolveRelativeFolder(path, result.Benchmark.ReferenceStreamManifestPath);
			}
			if (result.BertOptimization != null)
			{
				result.BertOptimization.LegacyProbeFolder = ResolveRelativeFolder(path, result.BertOptimization.LegacyProbeFolder);
				result.BertOptimization.ReferenceDatasetManifestPath = ResolveRelativeFolder(path, result.BertOptimization.ReferenceDatasetManifestPath);
				result.BertOptimization.PythonHome = ResolveRelativeFolder(path, result.BertOptimization.PythonHome)
					?? result.BertOptimization.PythonHome;
				// Each recipe's base model path is resolved against the suite file, like the other
				// paths.
				foreach (var recipe in result.BertOptimization.Recipes)
				{
					recipe.BaseModelPath = ResolveRelativeFolder(path, recipe.BaseModelPath) ?? recipe.BaseModelPath;
				}
			}
			return result;
		}

		public static void Save(string path, TestSuiteDefinition definition)
		{
			definition.Validate();
			// The full path is taken first so that a bare file name such as "suite.json" still
			// yields a parent folder to create.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(definition, SerializerSettings);
			File.WriteAllText(path, json);
		}

		/// <summary>
		/// Returns null, empty, whitespace-only and rooted values unchanged. Anything else is
		/// combined with the suite file's folder and normalized. For example, with the suite at
		/// C:\suites\a.json, "..\data" becomes C:\data.
		/// </summary>
		private static string? ResolveRelativeFolder(string suiteFile, string? folder)
		{
			if (string.IsNullOrWhiteSpace(folder) || Path.IsPathRooted(folder)) return folder;
			return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(suiteFile))!, folder));
		}

		/// <summary>
		/// A null list becomes an empty list, and blank entries are dropped. Order and duplicates
		/// are kept, and each relative entry is resolved like a folder.
		/// </summary>
		private static List<string> ResolveRelativeFiles(string suiteFile, IEnumerable<string>? files)
		{
			if (files == null) return new List<string>();
			var suiteFolder = Path.GetDirectoryName(Path.GetFullPath(suiteFile))!;
			return files
				.Where(file => !string.IsNullOrWhiteSpace(file))
				.Select(file => Path.IsPathRooted(file) ? file! : Path.GetFullPath(Path.Combine(suiteFolder, file!)))
				.ToList();
		}
	}
}
