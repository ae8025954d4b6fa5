using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Linq;
using System.Threading;
using System.IO;

namespace Brateria.Enterprise.Activities.RecognitionExe
{
  public class Program
  {
    private static string _processPrefex = string.Empty;

    /// <summary>
    /// Expects either "abbyy-markdown-benchmark" with an optional root folder, or six arguments:
    /// input path, settings file, engine, action, pipe-separated pages and a process number.
    /// </summary>
    static void Main(string[] args)
    {
      if (args.Length == 0)
        throw new ArgumentException("No arguments were provided.");

      //import Aspose.BarCode license
      var barcodeAsposeLicense = new Aspose.BarCode.License();
      // Both licenses are set before any branch, so the benchmark also runs licensed.
      barcodeAsposeLicense.SetLicense("Aspose.Total.NET.lic");

      //import Aspose.PDF license
      var pdfLicense = new Aspose.Pdf.License();
      pdfLicense.SetLicense("Aspose.Total.NET.lic");

      // This check must come before args[5] is read, because a benchmark call may pass only one or
      // two arguments.
      if (args[0].Equals("abbyy-markdown-benchmark", StringComparison.OrdinalIgnoreCase))
      {
        RunMarkdownBenchmark(args);
        return;
      }

      _processPrefex = "P" + args[5] + ": ";

      CancellationTokenSource cancelSrc = new CancellationTokenSource();
      CancellationToken cancelToken = cancelSrc.Token;

      //captre input arguments
      var inputFilePath = args[0]; //full path to file
      var optionFilePath = args[1]; //full path to option file
      var recogEngine = int.Parse(args[2]); //selected recog engine
      var resultType = int.Parse(args[3]); //type of recognition to perform
      // "1|3|5" gives [1, 3, 5]. An empty segment, such as a trailing "|", makes int.Parse throw.
      var pages = args[4].Split('|').Select(p => int.Parse(p)).ToList(); //array of pages to process
      // This is a case-sensitive check that selects the output branch below.
      var isTempFile = System.IO.Path.GetFileName(inputFilePath).Contains("_temp");
      var progress = new ConsoleProgress<ProgressMessage>(data => SendMessage(data));
      var recog = new Recognizer(progress, recogEngine, cancelToken);

      OcrResult result;
      switch ((Actions)resultType)
      {
        //SEARCHABLE PDF RESULT
        case Actions.SearchableDocument:
          var ocrSettingsSearchable = ObjectXmlSerializer.DeSerializeObjectFromFile<Recognition.Settings.OcrSettings>(optionFilePath);
          // This returns before the JSON output and before the .xml settings file is deleted.
          Console.WriteLine("RESULT:" + recog.CreateSearchablePdf(inputFilePath, ocrSettingsSearchable));
          return;

        case Actions.OcrText:
          var ocrSettings = ObjectXmlSerializer.DeSerializeObjectFromFile<Recognition.Settings.OcrSettings>(optionFilePath);
          //only use a single thread since were using an exe approach (no UI thrad to crash)
          ocrSettings.OcrEngineSettings.MaxProcessors = 1;
          // Only the first result is kept, and First throws if none is returned.
          result = recog.PerformOcr(inputFilePath, ocrSettings, pages).First();
          break;

        case Actions.Barcode:
          var barcodeSettings = ObjectXmlSerializer.DeSerializeObjectFromFile<BarcodeSettings>(optionFilePath);
          // Assumes the first listed type is the none entry, and throws if the list is empty.
          barcodeSettings.BarcodeEngineSettings.Types.RemoveAt(0);//remove the none type
          //only use a single thread since were using an exe approach (no UI thrad to crash)
          barcodeSettings.BarcodeEngineSettings.MaxProcessors = 1;
          result = recog.PerformBarcode(inputFilePath, barcodeSettings, pages).First();
          break;

        default:
          throw new ArgumentOutOfRangeException("args", args[3], "Unknown recognition action.");
      }

      //serialize in results and output
      var jsonSerializer = new JsonSerializer()
      {
        ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
        DefaultValueHandling = DefaultValueHandling.Ignore,
        ContractResolver = new WritablePropertiesOnlyResolver(),
        TypeNameHandling = TypeNameHandling.None, //this prevents the serializer from storing the __type param
        ObjectCreationHandling = ObjectCreationHandling.Replace //this ensures that IEnumerale objects which are defined as readonly get iterated and aded
      };
      
      // The .orf file is written before the temp input is deleted, so its presence marks
      // completion.
      if (isTempFile)
      {
        //write the file to the input file path to we can determine the process is complete
        using (var fileStream = new FileStream(inputFilePath + ".orf", FileMode.Create, FileAccess.Write, FileShare.None))
        using (var streamWriter = new StreamWriter(fileStream))
        using (var jsonTextWriter = new JsonTextWriter(streamWriter))
          jsonSerializer.Serialize(jsonTextWriter, result);
        File.Delete(inputFilePath);
      }
      else
      {
        //generate the file name
        var resultsFileName = inputFilePath + "_temp" + int.Parse(args[5]) + ((System.IO.Path.GetExtension(inputFilePath).Equals(".pdf")) ? (".pdf") : ("")) + ".orf";

        using (var fileStream = new FileStream(resultsFileName, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var streamWriter = new StreamWriter(fileStream))
        using (var jsonTextWriter = new JsonTextWriter(streamWriter))
          jsonSerializer.Serialize(jsonTextWriter, result);
      }

      //delete temp settings files (never the main.exe.config settings file
      if (Path.GetExtension(args[1]).Equals(".xml", StringComparison.InvariantCultureIgnoreCase))
        File.Delete(args[1]);
    }

    static void RunMarkdownBenchmark(string[] args)
    {
      var benchmarkRoot = args.Length > 1
        ? Path.GetFullPath(args[1])
        : Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "docs", "abbyy-samples"));

      _processPrefex = "BENCH: ";
      var progress = new ConsoleProgress<ProgressMessage>(data => SendMessage(data));
      var runner = new AbbyyMarkdownBenchmarkRunner(progress);
      var result = runner.Run(benchmarkRoot);
      Console.WriteLine("RESULT:" + Path.Combine(result.OutputRoot, "benchmark-report.md"));
    }

    /// <summary>
    /// Any progress type not listed throws.
    /// </summary>
    private static void SendMessage(ProgressMessage message)
    {
      switch (message.Type)
      {
        case ProgressTypes.Message:
          Console.WriteLine("MSG:" + _processPrefex + message.Text);
          break;
        case ProgressTypes.Block:
          Console.WriteLine("BLOCK:" + _processPrefex + message.Text);
          break;
        case ProgressTypes.Error:
          Console.WriteLine("ERR:" + _processPrefex + message.Text);
          break;
        case ProgressTypes.Normal:
          Console.WriteLine("INF:" + _processPrefex + message.Text);
          break;
        default:
          throw new Exception("Unhandled process message type: " + message.Type.ToString());
      }
    }
  }
}
