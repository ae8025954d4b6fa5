using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.ClassBuilderBert
{
	/// <summary>
	/// Reads the latest trusted evidence for every independent feedback envelope and groups
	/// exact duplicate evidence without letting it masquerade as corroboration.
	/// </summary>
	internal static class SelfLearningDataset
	{
		/// <summary>
		/// Returns one document per distinct normalised text. It throws instead of skipping when an
		/// envelope, label or input recipe is inconsistent. A missing batch folder yields an empty
		/// list.
		/// </summary>
		internal static IReadOnlyList<OptimizedSourceDocument> Read(ModelSettings settings)
		{
			if (!Directory.Exists(settings.BatchFolderPath)) return Array.Empty<OptimizedSourceDocument>();
			// Catalogue labels match case-insensitively, and the value holds the catalogue's own
			// spelling. Two catalogue labels that differ only by case make ToDictionary throw.
			var catalogMap = settings.CatalogLabels.ToDictionary(
				label => label, label => label, StringComparer.OrdinalIgnoreCase);
			// Files are searched in all subfolders. A file that deserialises to null stops the
			// whole read.
			var files = Directory.EnumerateFiles(settings.BatchFolderPath, "*.training.json", SearchOption.AllDirectories)
				.Select(path => (path, row: JsonSerializer.Deserialize<ClassificationTrainingExample>(
					File.ReadAllText(path), ClassificationTrainingExample.JsonOptions)
					?? throw new InvalidDataException("Empty feedback: " + path)))
				.ToArray();
			// Only the highest Revision per DocumentKey survives. OrderByDescending is stable, so
			// a tie keeps whichever file was enumerated first.
			var rows = files
				.GroupBy(item => item.row.DocumentKey, StringComparer.Ordinal)
				.Select(group => group.OrderByDescending(item => item.row.Revision).First())
				.ToArray();
			// Malformed envelopes and unknown sources are hard stops so failed or conflicting
			// evidence cannot quietly blend into the active model.
			foreach(var item in rows)
			{
				var row = item.row;
				if(row.SchemaVersion != 2
					|| row.Source == ClassificationFeedbackSource.Unknown
					|| !Enum.IsDefined(row.Source)
					|| row.Revision < 1
					|| string.IsNullOrWhiteSpace(row.DocumentKey))
					throw new InvalidDataException("Invalid or untrusted feedback envelope: " + item.path);
				// A null Text is hashed as "", so it passes only if TextHash is the hash of the
				// empty string.
				if(row.TextHash != ClassificationTrainingExample.Hash(row.Text ?? ""))
					throw new InvalidDataException("Invalid or untrusted feedback envelope: " + item.path);
				if(!catalogMap.ContainsKey(row.Label))
					throw new InvalidDataException("Invalid or untrusted feedback envelope: " + item.path);
			}
			// Duplicates are keyed on OriginalText, falling back to Text, with whitespace runs
			// collapsed and ends trimmed. For example, "a  b\n" and "a b" form one group.
			var documents = new List<OptimizedSourceDocument>();
			// Exact duplicate text is never allowed to be trained twice. Resolve it to one evidence
			// row before assigning split or audit identifiers, and require a single supported label.
			foreach (var evidence in rows.GroupBy(
				item => ClassificationTrainingExample.Hash(Regex.Replace(
					string.IsNullOrWhiteSpace(item.row.OriginalText) ? item.row.Text ?? "" : item.row.OriginalText, @"\s+", " ").Trim())))
			{
				// Labels are mapped to catalogue spelling first, so "invoice" and "Invoice" count
				// as one label.
				var labels = evidence.Select(item => catalogMap[item.row.Label]).Distinct().ToArray();
				if(labels.Length != 1)
					throw new InvalidDataException("Conflicting reviewed labels for duplicate text " + evidence.Key + ": " + string.Join(", ", labels));
				// The representative is the row with the smallest DocumentKey, so the choice does
				// not depend on file enumeration order.
				var item = evidence.OrderBy(row => row.row.DocumentKey, StringComparer.Ordinal).First();
				if(evidence.Select(row => row.row.InputRecipeVersion).Distinct().Count() != 1)
					throw new InvalidDataException("Duplicate text " + evidence.Key
						+ " has conflicting input recipes; re-export before training.");
				var row = item.row;
				var text = row.Text ?? "";
				// The letter count uses the representative's Text. It runs after the label and
				// recipe checks, so a short text can still stop the read.
				if (text.Count(char.IsLetter) < 40) continue; // Empty/no-text scans are not semantic reviews.
				var sourceLocations = evidence.Select(
					item => item.path).ToArray();
				// The Id joins the text hash, catalogue label and recipe version, for example
				// "<hash>:Invoice:2".
				documents.Add(new(
					evidence.Key + ":" + labels[0] + ":" + row.InputRecipeVersion,
					labels[0], text, sourceLocations, sourceLocations)
				{
					// Keep every source group key so split/audit cannot pass a re-render of one
					// source off as independent evidence.
					GroupKey = evidence.Select(item => item.row.GroupKey)
						.Where(key => !string.IsNullOrWhiteSpace(key))
						.Order(StringComparer.Ordinal).FirstOrDefault() ?? evidence.Key,
					GroupKeys = evidence.Select(item => item.row.GroupKey)
						.Where(key => !string.IsNullOrWhiteSpace(key))
						.Distinct().ToArray(),
					GroupText = string.IsNullOrWhiteSpace(row.OriginalText) ? row.Text : row.OriginalText,
					// Automatic rows remain useful for training but are never counted as an
					// independent label review.
					IndependentLabelReview = evidence.Any(item =>
						item.row.IndependentLabelReview
						&& item.row.Source != ClassificationFeedbackSource.Automatic),
					InputRecipeVersion = row.InputRecipeVersion,
					SplitKey = evidence.Key,
					SplitKeys = evidence.Select(row => "document:" + ClassificationTrainingExample.Hash(row.Item2.DocumentKey))
						.Append(evidence.Key).Distinct().ToArray()
				});
			}
			return documents;
		}

		// A frozen split must assign every document of a family the same role. Previously
		// recorded assignments decide the role; new families get a stable hash-based role.
		internal static IReadOnlyList<OptimizedDocumentRow> Assign(
			IReadOnlyList<OptimizedSourceDocument> documents,
			IDictionary<string, OptimizedSplitAssignment> assignments)
		{
			// Sorting by SplitKey fixes index order, and Union always keeps the smaller index as
			// root. Families and their roots are therefore the same whatever order documents
			// arrive in.
			var sorted = documents.OrderBy(document => document.SplitKey, StringComparer.Ordinal).ToArray();
			// Group by visual similarity too, not just identical group keys.
			int[] parents = Enumerable.Range(0, sorted.Length).ToArray();
			// Path halving: each step repoints a node to its grandparent, so later lookups get
			// shorter.
			static int Find(int[] items, int index)
			{
				for (; items[index] != index; index = items[index])
					items[index] = items[items[index]];
				return index;
			}
			void Union(int a, int b)
			{
				a = Find(parents, a); b = Find(parents, b);
				if (a != b) parents[Math.Max(a, b)] = Math.Min(a, b);
			}
			var visualHashes = sorted.Select(document => BertTextFingerprint.ComputeSimHash(document.GroupText ?? document.Text)).ToArray();
			// Documents without SplitKeys fall back to their single SplitKey, so every document
			// has at least one assignment key.
			static IEnumerable<string> Keys(OptimizedSourceDocument document) =>
				document.SplitKeys.Count > 0 ? document.SplitKeys : new[] { document.SplitKey };
			var sourceGroups = new Dictionary<string, int>(StringComparer.Ordinal);
			// Each document is compared with every earlier one, which is n(n-1)/2 comparisons. For
			// 1,000 documents that is about 500,000 comparisons.
			for(int index = 0; index < sorted.Length; index++)
			{
				// Documents sharing a group key belong to one family.
				var groupKeys = sorted[index].GroupKeys.Count > 0
					? sorted[index].GroupKeys
					: new[] { sorted[index].GroupKey };
				foreach (var key in groupKeys)
				{
					// The first document seen with a key anchors it, and later holders of that key
					// join its family.
					if (sourceGroups.TryGetValue(key, out int previous)) Union(index, previous);
					else sourceGroups[key] = index;
				}
				// A one-bit visual neighbour joins the same family.
				for(int previous = 0; previous < index; previous++)
					if (BitOperations.PopCount(visualHashes[index] ^ visualHashes[previous]) <= 1) Union(index, previous);
			}
			var rows = new List<OptimizedDocumentRow>();
			foreach (var component in Enumerable.Range(0, sorted.Length).GroupBy(index => Find(parents, index)))
			{
				var group = component.Select(index => sorted[index]).ToArray();
				// A recorded role on any key of any member binds the whole family. Two different
				// recorded roles cannot be reconciled.
				var recordedRoles = group.SelectMany(Keys).Where(assignments.ContainsKey)
					.Select(key => assignments[key].Split).Distinct().ToArray();
				if (recordedRoles.Length > 1)
					throw new InvalidDataException("A newly discovered document family spans permanent roles; quarantine it and rebuild the dataset before training.");
				var recordedGroups = group.SelectMany(Keys).Where(assignments.ContainsKey)
					.Select(key => assignments[key].GroupId)
					.Where(groupId => !string.IsNullOrEmpty(groupId))
					.Distinct().ToArray();
				if (recordedGroups.Length > 1)
					throw new InvalidDataException("Previously independent families have merged; quarantine before reusing risk evidence.");
				// A recorded group id is reused. Otherwise the id is the ordinally smallest
				// GroupKey in the family.
				string groupId = recordedGroups.FirstOrDefault()
					?? group.Select(document => document.GroupKey).Order(StringComparer.Ordinal).First();
				// Six hex digits of the hash, taken modulo 10, pick a bucket: 0–5 train (60%), 6
				// validation, 7 calibration, 8 risk, 9 test. For example, "00000c" is 12, which
				// gives 2, so the family goes to train.
				int index = Convert.ToInt32(ClassificationTrainingExample.Hash(groupId).Substring(0, 6), 16) % 10;
				string lockedRole = recordedRoles.FirstOrDefault()
					?? (index < 6 ? "train" : index == 6 ? "validation" : index == 7 ? "calibration" : index == 8 ? "risk" : "test");
				// Recorded roles come from the assignments dictionary, so they are checked against
				// the five known roles.
				if (!new[] { "train", "validation", "calibration", "risk", "test" }.Contains(lockedRole))
					throw new InvalidDataException("Invalid permanent self-learning role.");
				foreach (var document in group)
				{
					// Every key is written back into the caller's dictionary, including new ones,
					// so a later run finds the same role and group id.
					foreach (var key in Keys(document))
						assignments[key] = new OptimizedSplitAssignment(document.Label, lockedRole, groupId);
					rows.Add(new(document.Id, document.Label, document.Text, lockedRole)
					{
						GroupId = groupId,
						IndependentLabelReview = document.IndependentLabelReview
					});
				}
			}
			return rows;
		}
	}
}
