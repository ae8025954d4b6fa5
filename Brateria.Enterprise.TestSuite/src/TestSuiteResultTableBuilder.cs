/*
 * Builds display tables from two kinds of results: one row per benchmark cycle with a fixed column
 * set, or one row per test-suite document with a column for each visible field. For document runs,
 * GetVisibleFields picks the field columns first. Each row then gets the field values, optional
 * error text and golden status (when the run has a golden set). Each row also gets a
 * semicolon-separated validity string whose entries line up with the columns. Columns are created
 * with the default string type, so numbers and flags are stored as text. The caller receives the
 * table's default view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.TestSuite
{
    public static class TestSuiteResultTableBuilder
    {
        public static DataView BuildDataView(ClassificationBenchmarkResult result)
        {
            DataTable table = new DataTable();

            // These names must match the keys written into each row below, because the DataRow
            // indexer throws for an unknown column.
            foreach (string columnName in new[]
            {
                "Variant", "Scenario", "Seed", "Cycle", "IncomingAccuracy",
                "ProbeAccuracy", "Feedback", "WrongBelowThreshold",
                "WrongAboveThreshold", "CorrectBelowThreshold", "ReviewActions",
                "TrainingSeconds", "FlowSeconds", "InferenceSeconds",
                "DocReviewSeconds", "ModelSnapshot"
            })
            {
                table.Columns.Add(new DataColumn(columnName));
            }

            foreach (BenchmarkCycleResult cycle in result.Cycles)
            {
                DataRow row = table.NewRow();
                row["Variant"] = cycle.Variant;
                row["Scenario"] = cycle.Scenario;
                row["Seed"] = cycle.Seed;
                row["Cycle"] = cycle.Cycle;
                // "P2" renders a fraction as a percentage with two decimals, so 0.8765 shows as
                // about 87.65%. The exact text depends on the current culture.
                row["IncomingAccuracy"] = cycle.Accuracy.ToString("P2");
                row["ProbeAccuracy"] = cycle.ProbeAccuracy.ToString("P2");
                row["Feedback"] = cycle.FeedbackDocuments;
                row["WrongBelowThreshold"] = cycle.CorrectionsBelowThreshold;
                row["WrongAboveThreshold"] = cycle.CorrectionsAboveThreshold;
                row["CorrectBelowThreshold"] = cycle.CorrectBelowThresholdApprovals;
                row["ReviewActions"] = cycle.ReviewActions;
                // Durations keep three decimals, for example 1.23456 becomes "1.235", using the
                // current culture's decimal separator.
                row["TrainingSeconds"] = cycle.TrainingSeconds.ToString("0.000");
                row["FlowSeconds"] = cycle.FlowSeconds.ToString("0.000");
                row["InferenceSeconds"] = cycle.InferenceSeconds.ToString("0.000");
                row["DocReviewSeconds"] = cycle.DocReviewSeconds.ToString("0.000");
                row["ModelSnapshot"] = cycle.ModelSnapshotFolder;
                table.Rows.Add(row);
            }

            return table.DefaultView;
        }

        public static DataView BuildDataView(TestSuiteRunResult result)
        {
            DataTable table = new DataTable();
            table.Columns.Add(new DataColumn("Filename"));

            List<TestSuiteFieldDefinition> visibleFields = GetVisibleFields(result).ToList();

            foreach (TestSuiteFieldDefinition fieldDefinition in visibleFields)
            {
                table.Columns.Add(new DataColumn(fieldDefinition.Name));
                // The error column is added right after its field column and named with an "[Err]"
                // suffix. The validity string below relies on this order.
                if (fieldDefinition.IsShowErrorDescription)
                {
                    table.Columns.Add(new DataColumn(fieldDefinition.Name + "[Err]"));
                }
            }

            // The row loop writes these two columns only under the same condition, since writing a
            // column that was never added would throw.
            if (result.HasGoldenSet)
            {
                table.Columns.Add(new DataColumn("GoldenStatus"));
                table.Columns.Add(new DataColumn("GoldenDetails"));
            }

            table.Columns.Add(new DataColumn("CEDirectory"));
            table.Columns.Add(new DataColumn("IsMatching"));
            table.Columns.Add(new DataColumn("IsValid"));
            table.Columns.Add(new DataColumn("IsFoundMatch"));
            table.Columns.Add(new DataColumn("IndexOrg"));

            for (int index = 0; index < result.Documents.Count; index++)
            {
                TestSuiteDocumentResult document = result.Documents[index];
                DataRow row = table.NewRow();
                row["Filename"] = document.FileName;

                // The first entry is "1" only when the document succeeded and every extracted
                // field, hidden ones included, is valid. Each field column adds "1" (valid), "0"
                // (valid but always-valid) or "-1" (invalid or missing), and each error column
                // adds "0". Example: with a valid field A and an always-valid field B that shows
                // errors, the result is "1;1;0;0".
                List<string> validity = new();
                validity.Add(document.Succeeded && document.Fields.All(field => field.IsValidationValid) ? "1" : "-1");

                foreach (TestSuiteFieldDefinition fieldDefinition in visibleFields)
                {
                    // The lookup ignores case, and the first match wins if a document holds
                    // duplicate names.
                    TestSuiteFieldResult? field = document.Fields.FirstOrDefault(item =>
                        item.Name.Equals(fieldDefinition.Name, StringComparison.OrdinalIgnoreCase));

                    row[fieldDefinition.Name] = field?.Value ?? string.Empty;
                    validity.Add(field is null
                        ? "-1"
                        : field.IsValidationValid ? (field.IsValidationAlwaysValid ? "0" : "1") : "-1");

                    if (fieldDefinition.IsShowErrorDescription)
                    {
                        row[fieldDefinition.Name + "[Err]"] = field?.ErrorDescription ?? string.Empty;
                        validity.Add("0");
                    }
                }

                if (result.HasGoldenSet)
                {
                    // A document without a comparison is labelled "Mismatch" here. IsFoundMatch
                    // below separates a missing comparison from a real mismatch.
                    row["GoldenStatus"] = document.GoldenComparison?.IsMatch == true ? "Match" : "Mismatch";
                    row["GoldenDetails"] = document.GoldenComparison?.Summary ?? string.Empty;
                }

                // Falls back to the directory of FullName, then to an empty string.
                row["CEDirectory"] = document.WorkingDirectory ?? Path.GetDirectoryName(document.FullName) ?? string.Empty;
                row["IsMatching"] = document.GoldenComparison?.IsMatch == true;
                row["IsValid"] = string.Join(";", validity);
                row["IsFoundMatch"] = document.GoldenComparison is not null;
                // Records the document's position in result.Documents, which stays usable after
                // the view is sorted or filtered.
                row["IndexOrg"] = index;
                table.Rows.Add(row);
            }

            return table.DefaultView;
        }

        private static IEnumerable<TestSuiteFieldDefinition> GetVisibleFields(TestSuiteRunResult result)
        {
            List<TestSuiteFieldDefinition> visibleFields = result.Definition.Fields
                .Where(field => field.IsVisible && !string.IsNullOrWhiteSpace(field.Name))
                .ToList();

            // Configured visible fields with non-blank names take precedence. The document-derived
            // fallback is used only when none exist.
            if (visibleFields.Count > 0)
            {
                return visibleFields;
            }

            // Collects names from all documents in first-seen order. Duplicates are dropped
            // ignoring case, keeping the first spelling. The query is lazy, and the caller
            // materializes it once with ToList.
            return result.Documents
                .SelectMany(document => document.Fields.Select(field => field.Name))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name => new TestSuiteFieldDefinition { Name = name });
        }
    }
}
