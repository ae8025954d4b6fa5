using System.Diagnostics;
using System.Text;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ClassBuilderServiceStartTests
{
    // The ClassBuilderBert service as built beside the tests (the solution build makes it).
    private static readonly string ServiceFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "Brateria.Enterprise.ClassbuilderBert.Service", "bin", "Debug", "net10.0"));

    [Fact]
    public void TheServiceTrainsAReadyModelUpToTheMissingTrainerScriptAndThenFindsNoModelReady()
    {
        // A legacy model root (settings.json without an OptimizationRecipe) with two labels of three page-marked texts.
        var models = TestPdf.NewFolder();
        var root = Path.Combine(models, "m1");
        foreach (var (label, words) in new[] { ("invoice", "factuur bedrag"), ("permit", "vergunning bouw") })
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "data", "incoming", "training_data", label)).FullName;
            for (var i = 1; i <= 3; i++)
            {
                File.WriteAllText(Path.Combine(folder, i + ".txt"), $"[PAGE1]\n{words} {i}\n");
            }
        }
        // The settings give two labels of three texts each, split 0.6/0.2/0.2.
        File.WriteAllText(Path.Combine(root, "settings.json"), """
            { "samplesPerType": 2, "minLabels": 2, "pageString": "1", "dataSplit": { "train": 0.6, "validation": 0.2, "test": 0.2 } }
            """);
        // The double underscore in an environment name is the .NET configuration separator, so
        // these set nested ClassBuilderBertSettings values. A one-second loop delay keeps the
        // scans well inside the deadline.
        var start = new ProcessStartInfo("dotnet", "Brateria.Enterprise.ClassbuilderBert.Service.dll 1")
        {
            WorkingDirectory = ServiceFolder,
            RedirectStandardOutput = true,
            Environment = { ["ClassBuilderBertSettings__ModelsFolder"] = models, ["ClassBuilderBertSettings__LoopDelaySeconds"] = "1" },
        };

        var output = new StringBuilder();
        using (var service = Process.Start(start)!)
        {
            // The training moves the texts into a batch, so the next scan finds no model ready.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // The loop stops at the deadline, at the end of output, or at the first "No models
            // ready" after the trainer.py error. ReadLine blocks, so the deadline is only checked
            // between lines.
            while (DateTime.UtcNow < deadline && service.StandardOutput.ReadLine() is { } line
                && !(output.ToString().Contains("trainer.py") && line.Contains("No models ready")))
            {
                output.AppendLine(line);
            }
            // The service loops until it is stopped, so it is killed once enough output has been
            // read.
            service.Kill();
        }

        Assert.Contains("Model 'm1' ready.", output.ToString());
        Assert.Contains($"Error training model {Path.Combine(root, "models", "active")}: Could not find a part of the path '{Path.Combine(ServiceFolder, "scripts", "trainer.py")}'", output.ToString());
    }
}
