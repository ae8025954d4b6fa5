/*
 * Runs the ConfigCli as a separate dotnet process in a fresh folder and reads the JSON it writes
 * to standard output, so each test checks the command line end to end. Cli returns the exit code,
 * that JSON and the standard error text. Ok also asserts that the exit code is 0 and returns only
 * the JSON. Most commands read one configuration file and write another, so a chain of calls
 * builds a file step by step and later calls read what earlier ones wrote.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The five ".." steps climb from the tests' bin/Debug/net10.0 folder past Debug, bin,
/// Brateria.Enterprise.Tests and tests to the folder that holds the ConfigCli project. The path
/// always points at its Debug build.
/// </summary>
public class ConfigCliTests
{
    // The ConfigCli as built beside the tests (the solution build makes it).
    private static readonly string CliDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "Brateria.Enterprise.ConfigCli", "bin", "Debug", "net10.0", "Brateria.Enterprise.ConfigCli.dll"));

    private static (int ExitCode, JsonElement Json, string Error) Cli(string folder, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(CliDll);
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var cli = Process.Start(start)!;
        // Standard error is read in the background while standard output is read to its end. If
        // one pipe were read after the other, a child that filled the unread pipe would block, and
        // neither side would finish.
        var error = cli.StandardError.ReadToEndAsync();
        var output = cli.StandardOutput.ReadToEnd();
        // Waits at most two minutes, then fails the test instead of hanging.
        Assert.True(cli.WaitForExit(120_000));
        // Every command, failing ones included, is expected to print JSON; output that is not JSON
        // makes Parse throw. Clone lets the element outlive the parsed document.
        return (cli.ExitCode, JsonDocument.Parse(output).RootElement.Clone(), error.Result);
    }

    private static JsonElement Ok(string folder, params string[] args)
    {
        var (exitCode, json, error) = Cli(folder, args);
        // The failure message names the first argument and carries both outputs, so a failing step
        // can be found in the chain.
        Assert.True(exitCode == 0, $"{args[0]} exited {exitCode}: {json} {error}");
        return json;
    }

    [Fact]
    public void TheCommandsBuildEditCheckAndCompareAConfigurationTheCliMadeItself()
    {
        var folder = TestPdf.NewFolder();

        // new-config writes a configuration with no accounts. The test only needs at least one
        // default profile in it.
        Assert.True(Ok(folder, "new-config", "empty.ocf").GetProperty("defaultProfileCount").GetInt32() > 0);
        var account = Ok(folder, "new-account", "empty.ocf", "work.ocf", "FileSystem", "Inbox").GetProperty("account");
        var workflow = Ok(folder, "new-workflow", "work.ocf", "work.ocf", "Flow1");
        // A new workflow comes with its own first activity. Its id is the start point for the
        // connect below.
        var inputId = workflow.GetProperty("activities")[0].GetProperty("id").GetString()!;
        var profile = Ok(folder, "new-profile", "work.ocf", "work.ocf", "Extraction", "MyExtraction");
        Assert.Equal("ExtractionSettingsProfiles", profile.GetProperty("collection").GetString());
        // The new activity is tied to the profile just made, by the profile's id.
        var activityId = Ok(folder, "add-activity", "work.ocf", "work.ocf", "Flow1", "Extraction", profile.GetProperty("id").GetString()!)
            .GetProperty("activity").GetProperty("id").GetString()!;
        Ok(folder, "connect", "work.ocf", "work.ocf", "Flow1", inputId, activityId);
        // The account is named by its name, Inbox. The answer reports that Flow1 became its
        // default workflow.
        Assert.True(Ok(folder, "set-workflow", "work.ocf", "work.ocf", "Inbox", "Flow1").GetProperty("setAsDefault").GetBoolean());

        var inspect = Ok(folder, "inspect", "work.ocf");
        var listed = Assert.Single(inspect.GetProperty("accounts").EnumerateArray());
        Assert.Equal(account.GetProperty("id").GetString(), listed.GetProperty("id").GetString());
        Assert.Equal("FileSystem", listed.GetProperty("accountType").GetString());
        var flow = inspect.GetProperty("workflows").EnumerateArray().Single(w => w.GetProperty("name").GetString() == "Flow1");
        var input = flow.GetProperty("activities").EnumerateArray().Single(a => a.GetProperty("id").GetString() == inputId);
        // After connect, the first activity points to exactly one activity, the Extraction one
        // added above.
        Assert.Equal(activityId, Assert.Single(input.GetProperty("connectsTo").EnumerateArray()).GetString());

        var describe = Ok(folder, "describe", "work.ocf", "Inbox");
        Assert.Equal("account", describe.GetProperty("target").GetProperty("kind").GetString());
        Assert.Equal("FileSystem", describe.GetProperty("properties").EnumerateArray()
            .Single(p => p.GetProperty("name").GetString() == "AccountType").GetProperty("value").GetString());

        var validate = Ok(folder, "validate", "work.ocf", "structural");
        Assert.True(validate.GetProperty("success").GetBoolean());
        Assert.Equal(0, validate.GetProperty("errorCount").GetInt32());

        // diff compares the empty file with the built one. Exactly the one account and the one
        // workflow show as added.
        var diff = Ok(folder, "diff", "empty.ocf", "work.ocf");
        Assert.Equal("Inbox", Assert.Single(diff.GetProperty("accounts").GetProperty("added").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal("Flow1", Assert.Single(diff.GetProperty("workflows").GetProperty("added").EnumerateArray()).GetProperty("name").GetString());

        // With $$ only {{activityId}} is filled in, so the single braces stay literal JSON. The
        // "as" name of the first operation is used by the second as $second, and apply answers
        // with the id that alias got.
        File.WriteAllText(Path.Combine(folder, "manifest.json"), $$"""
            { "version": 1, "operations": [
              { "op": "add-activity", "workflow": "Flow1", "type": "Extraction", "as": "second" },
              { "op": "connect", "workflow": "Flow1", "from": "{{activityId}}", "to": "$second" },
              { "op": "set", "target": "Inbox", "path": "Name", "value": "Inbox2" }
            ] }
            """);
        var secondId = Ok(folder, "apply", "work.ocf", "applied.ocf", "manifest.json").GetProperty("aliases").GetProperty("second").GetString();
        var applied = Ok(folder, "inspect", "applied.ocf");
        Assert.Equal("Inbox2", applied.GetProperty("accounts")[0].GetProperty("name").GetString());
        var appliedFlow = applied.GetProperty("workflows").EnumerateArray().Single(w => w.GetProperty("name").GetString() == "Flow1");
        Assert.Equal(secondId, appliedFlow.GetProperty("activities").EnumerateArray()
            .Single(a => a.GetProperty("id").GetString() == activityId).GetProperty("connectsTo")[0].GetString());

        // A file from before secret encryption: the account's client secret in plain text.
        var legacy = Path.Combine(folder, "legacy.ocf");
        // Puts a plain-text value into the empty MsGraphClientSecret element of the built file, so
        // exactly one value needs encrypting.
        File.WriteAllText(legacy, Regex.Replace(File.ReadAllText(Path.Combine(folder, "work.ocf")),
            @"<MsGraphClientSecret>\s*</MsGraphClientSecret>", "<MsGraphClientSecret>s3cret</MsGraphClientSecret>"));
        var before = File.ReadAllBytes(legacy);
        // With --dry-run, the command counts one value to encrypt and reports Saved false. The
        // byte comparison below proves the file was not rewritten.
        var migrate = Ok(folder, "migrate-secrets", "legacy.ocf", "legacy.ocf", "--settings-key", "test-settings-key", "--dry-run");
        Assert.Equal(1, migrate.GetProperty("SensitiveValuesEncrypted").GetInt32());
        Assert.False(migrate.GetProperty("Saved").GetBoolean());
        Assert.Equal(before, File.ReadAllBytes(legacy));
        // Global flags may stand before the command: --dry-run still reaches migrate-secrets.
        migrate = Ok(folder, "--allow-invalid", "migrate-secrets", "legacy.ocf", "migrated.ocf", "--settings-key", "test-settings-key", "--dry-run");
        Assert.False(migrate.GetProperty("Saved").GetBoolean());
        // No file is written at the output path either.
        Assert.False(File.Exists(Path.Combine(folder, "migrated.ocf")));
    }

    [Fact]
    public void ListTypesNamesEachActivityTypeOnceByItsDeclaredName()
    {
        // Pairs each activity type's declared name with its numeric value.
        var types = Ok(TestPdf.NewFolder(), "list-types").GetProperty("workflowActivityTypes").EnumerateArray()
            .Select(t => (t.GetProperty("type").GetString(), t.GetProperty("value").GetInt32())).ToList();

        // Each numeric value appears only once in the list, so no type is listed twice under
        // another name.
        Assert.Equal(types.Count, types.Select(t => t.Item2).Distinct().Count());
        Assert.Contains(("Import", 0), types);
        Assert.Contains(("CompletionProcessed", -9), types);
    }

    [Fact]
    public void ABadArgumentGivesTheUsageAndACommandErrorLeavesNoFile()
    {
        var folder = TestPdf.NewFolder();
        Ok(folder, "new-config", "a.ocf");

        // new-account is given one file where it needs more arguments. This is expected to exit
        // with 2, print a JSON object whose command is usage, and print the usage text on standard
        // error.
        var (exitCode, json, error) = Cli(folder, "new-account", "a.ocf");
        Assert.Equal(2, exitCode);
        Assert.Equal("usage", json.GetProperty("command").GetString());
        Assert.StartsWith("usage:", error);
        Assert.Contains("brateria-configcli new-account", error);

        (exitCode, json, _) = Cli(folder, "add-activity", "a.ocf", "b.ocf", "NoSuchWorkflow", "Extraction");
        // A valid call that fails inside the command is expected to exit with 3 and name the
        // missing workflow. It must not write the output file b.ocf.
        Assert.Equal(3, exitCode);
        Assert.Contains("NoSuchWorkflow", json.GetProperty("error").GetString());
        Assert.False(File.Exists(Path.Combine(folder, "b.ocf")));
    }

    [Fact]
    public void ScriptBuildWritesTheAssemblyTheProjectLoads()
    {
        var folder = TestPdf.NewFolder();
        var configId = Ok(folder, "new-project", "Invoices").GetProperty("RuntimeProjectId").GetString();
        var assemblies = Path.Combine(folder, "Invoices", "Assemblies");
        // Deletes the assembly named after RuntimeProjectId, so only script-build can make the
        // file the assertion below looks for.
        File.Delete(Path.Combine(assemblies, configId + ".dll"));

        Assert.True(Ok(folder, "script-build", "Invoices").GetProperty("built").GetBoolean());

        // Exactly one assembly must be there afterwards, and it must carry that same name.
        Assert.Equal(new[] { configId + ".dll" }, Directory.GetFiles(assemblies, "*.dll").Select(Path.GetFileName));
    }
}
