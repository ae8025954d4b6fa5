using System.Diagnostics;
using System.Text.Json;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ConfigCliSuiteTests
{
    // The ConfigCli as built beside the tests (the test project references it without its assembly).
    private static readonly string CliFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "Brateria.Enterprise.ConfigCli", "bin", "Debug", "net10.0"));

    /// <summary>Runs one command of the built ConfigCli and reads the JSON document it prints.</summary>
    private static (int ExitCode, JsonElement Json) Cli(params string[] args)
    {
        // Both streams are redirected. Standard error is read asynchronously so the child cannot
        // block on a full pipe while standard output is read.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = CliFolder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("Brateria.Enterprise.ConfigCli.dll");
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var cli = System.Diagnostics.Process.Start(start)!;
        var error = cli.StandardError.ReadToEndAsync();
        var output = cli.StandardOutput.ReadToEnd();
        Assert.True(cli.WaitForExit(120_000));
        _ = error.Result;
        // Clone detaches the root element from the parsed JsonDocument so it can be returned.
        return (cli.ExitCode, JsonDocument.Parse(output).RootElement.Clone());
    }

    /// <summary>Runs a command that writes the configuration and returns the id of what it made.</summary>
    private static string Make(params string[] args)
    {
        var (exitCode, json) = Cli(args);
        // The JSON goes into the failure message so a failing command shows its own output.
        Assert.True(exitCode == 0, json.ToString());
        Assert.True(json.GetProperty("saved").GetBoolean());
        // Commands that report no id give an empty string.
        return json.TryGetProperty("id", out var id) ? id.GetString()! : "";
    }

    [Fact]
    public void TheCliTestsARuleAndAFormatterOfAConfigurationItMadeOnAValue()
    {
        var config = Path.Combine(TestPdf.NewFolder(), "cli.ocf");
        Make("new-config", config);
        // The input and output files are the same path, so each command edits the configuration in
        // place.
        Make("new-rule", config, config, "regex", "PostCode");
        Make("set", config, config, "PostCode", "Patterns[0].SearchPattern", @"\d{4} ?[A-Z]{2}");
        Make("new-formatter", config, config, "date", "InvoiceDate");
        Make("set", config, config, "InvoiceDate", "OutputFormat", "yyyy-MM-dd");

        // test-rule exits 0 for a valid value and 1 for an invalid one, reporting isValid either
        // way.
        var (valid, rule) = Cli("test-rule", config, "PostCode", "1234 AB");
        Assert.Equal(0, valid);
        Assert.True(rule.GetProperty("isValid").GetBoolean());
        var (invalid, ruleFails) = Cli("test-rule", config, "PostCode", "12AB");
        Assert.Equal(1, invalid);
        Assert.False(ruleFails.GetProperty("isValid").GetBoolean());
        Assert.Equal("Field does not match any of the given formats", ruleFails.GetProperty("errDescription").GetString());

        // "13-12-2026" is parsed and written as yyyy-MM-dd, giving "2026-12-13".
        var (formats, formatter) = Cli("test-formatter", config, "InvoiceDate", "13-12-2026");
        Assert.Equal(0, formats);
        Assert.Equal("2026-12-13", formatter.GetProperty("formattedValue").GetString());
        var (fails, formatterFails) = Cli("test-formatter", config, "InvoiceDate", "no date");
        Assert.Equal(1, fails);
        Assert.False(formatterFails.GetProperty("ok").GetBoolean());
        Assert.Contains("Value cannot be matched to any of the defined formats: no date", formatterFails.GetProperty("errDescription").GetString());
    }

    /// <summary>A reviewed result of one document: its invoice number, as a workflow document file (.wfd).</summary>
    private static void WriteGolden(string folder, string documentFile, string invoiceNumber)
    {
        var document = new WorkflowDocument(Path.GetFileName(documentFile), documentFile);
        document.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = new ExtractionField { Name = "InvoiceNumber" }, Value = invoiceNumber });
        // The golden file takes the document's base name: "a.txt" gives "a.wfd".
        Crypto.SerializeWorkflowDocument(Path.Combine(folder, Path.GetFileNameWithoutExtension(documentFile) + ".wfd"), document);
    }

    [Fact]
    public void TheTestSuiteRunsAWorkflowOfTheCliOverTwoDocumentsAndReportsOneMatchAndOneDifference()
    {
        // A project of its own: the extraction activity binds the project's compiled scripts
        // (Assemblies/<ConfigId>.dll, built on every write), which --scripts loads.
        var folder = TestPdf.NewFolder();
        var config = Path.Combine(folder, "Invoices.ocf");
        Make("new-project", folder, "Invoices");
        var locator = Make("new-locator", config, config, "format", "InvoiceNumberFormat");
        Make("set", config, config, locator, "Patterns[0].SearchPattern", @"\d{4}-\d{4}");
        Make("set", config, config, locator, "LocatorOcrType", "ExistingTextOnly");
        var profile = Make("new-profile", config, config, "Extraction", "Invoice");
        // add-object puts the new id under "added", so Cli is used here instead of Make.
        var (_, field) = Cli("add-object", config, config, profile, "ExtractionFields", typeof(ExtractionField).FullName!, "InvoiceNumber");
        var fieldId = field.GetProperty("added").GetProperty("id").GetString()!;
        Make("set", config, config, fieldId, "SearchType", "Format");
        Make("set", config, config, fieldId, "LocatorId", locator);
        Make("set", config, config, fieldId, "MaxAlternatives", "1");
        var (_, workflow) = Cli("new-workflow", config, config, "Invoices");
        // A new workflow already holds a first activity, whose id starts the chain.
        var start = workflow.GetProperty("activities")[0].GetProperty("id").GetString()!;
        var (_, extraction) = Cli("add-activity", config, config, "Invoices", "Extraction", profile);
        var extractionId = extraction.GetProperty("activity").GetProperty("id").GetString()!;
        var (_, end) = Cli("add-activity", config, config, "Invoices", "CompletionProcessed");
        Make("connect", config, config, "Invoices", start, extractionId);
        Make("connect", config, config, "Invoices", extractionId, end.GetProperty("activity").GetProperty("id").GetString()!);

        // Plain text documents: the locator reads their text as it is.
        var documents = Directory.CreateDirectory(Path.Combine(folder, "documents")).FullName;
        var golden = Directory.CreateDirectory(Path.Combine(folder, "golden")).FullName;
        File.WriteAllText(Path.Combine(documents, "a.txt"), "Factuur 2024-0042\n");
        File.WriteAllText(Path.Combine(documents, "b.txt"), "Factuur 2024-0077\n");
        WriteGolden(golden, Path.Combine(documents, "a.txt"), "2024-0042");
        // The golden value for b differs from its text ("2024-0099" against "2024-0077"), which
        // gives the one expected mismatch.
        WriteGolden(golden, Path.Combine(documents, "b.txt"), "2024-0099");
        var suite = Path.Combine(folder, "invoices.json");
        File.WriteAllText(suite, """
            {
              "SchemaVersion": 3,
              "Mode": "Flow",
              "WorkflowName": "Invoices",
              "Source": { "RootFolder": "documents", "DocumentFiles": [], "FileExtensions": [ ".txt" ] },
              "Golden": { "Folder": "golden", "DocumentFiles": [] },
              "Fields": [ { "Name": "InvoiceNumber", "CompareCoordinates": false } ]
            }
            """);

        var (exitCode, report) = Cli("test-suite", config, suite, "--scripts");

        // Every document ran; the run counts as failed because of the golden difference.
        Assert.True(exitCode == 1, report.ToString());
        Assert.False(report.GetProperty("succeeded").GetBoolean());
        Assert.Equal(2, report.GetProperty("documentCount").GetInt32());
        Assert.Equal(1, report.GetProperty("goldenMismatches").GetInt32());
        var results = report.GetProperty("documents").EnumerateArray().ToArray();
        // Both documents report Succeeded, since a golden difference does not count as a failed
        // run of that document.
        Assert.Equal(new[] { ("a.txt", true), ("b.txt", true) }, results.Select(r => (r.GetProperty("FileName").GetString(), r.GetProperty("Succeeded").GetBoolean())));
        Assert.True(results[0].GetProperty("goldenComparison").GetProperty("IsMatch").GetBoolean());
        var difference = Assert.Single(results[1].GetProperty("goldenComparison").GetProperty("differences").EnumerateArray());
        Assert.Equal(("InvoiceNumber", "value", "2024-0099", "2024-0077"), (difference.GetProperty("FieldName").GetString(),
            difference.GetProperty("Kind").GetString(), difference.GetProperty("Expected").GetString(), difference.GetProperty("Actual").GetString()));
    }
}
