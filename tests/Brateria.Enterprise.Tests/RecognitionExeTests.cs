/*
 * Writes a three-page PDF and an OcrSettings XML file, repeats the argument handling and JSON
 * output of the recognition executable inline, and reads the .orf file back.
 */
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Newtonsoft.Json;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class RecognitionExeTests
{
    /// <summary>
    /// RecognitionExe's Main behind its Aspose licence lines, which refuse here: the OCR options file its caller writes with
    /// the XmlSerializer, the Recognizer on the engine and pages of the arguments, and the result as JSON beside the input.
    /// </summary>
    [Fact]
    public void TheOcrTextActionWritesTheExistingTextOfTheAskedPagesToAnOrfBesideTheInput()
    {
        var folder = TestPdf.NewFolder();
        var input = TestPdf.Write(Path.Combine(folder, "scan.pdf"), "Factuur", "Totaal", "Bijlage");
        using (var stream = File.Create(Path.Combine(folder, "options.xml")))
        {
            new XmlSerializer(typeof(OcrSettings)).Serialize(stream, new OcrSettings());
        }
        // Arguments in the caller's order: input file, options file, the integer handed to
        // Recognizer, one more value, the page list split on '|', and the numeric suffix for the
        // result file name.
        string[] args = [input, Path.Combine(folder, "options.xml"), "0", "0", "0|2", "7"];

        var ocrSettings = ObjectXmlSerializer.DeSerializeObjectFromFile<OcrSettings>(args[1]);
        // MaxProcessors is forced to 1 after the options are loaded.
        ocrSettings.OcrEngineSettings.MaxProcessors = 1;
        var recog = new Recognizer(new ConsoleProgress<ProgressMessage>(_ => { }), int.Parse(args[2]), CancellationToken.None);
        // Pages 0 and 2 are requested, the first and the third. Only the first result of
        // PerformOcr is written.
        var result = recog.PerformOcr(args[0], ocrSettings, args[4].Split('|').Select(p => int.Parse(p)).ToList()).First();
        var jsonSerializer = new JsonSerializer
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            ContractResolver = new WritablePropertiesOnlyResolver(),
            TypeNameHandling = TypeNameHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };
        // For suffix 7 the name becomes scan.pdf_temp7.pdf.orf beside the input. int.Parse
        // normalises the suffix, so 07 would also give 7.
        var resultsFileName = args[0] + "_temp" + int.Parse(args[5]) + ".pdf" + ".orf";
        using (var jsonTextWriter = new JsonTextWriter(File.CreateText(resultsFileName)))
        {
            jsonSerializer.Serialize(jsonTextWriter, result);
        }

        var orf = JsonConvert.DeserializeObject<OcrResult>(File.ReadAllText(Path.Combine(folder, "scan.pdf_temp7.pdf.orf")))!;
        // The file holds Factuur and Bijlage. Totaal, on page 1, was not requested.
        Assert.Equal(new[] { "Factuur", "Bijlage" }, orf.Pages.Select(page => page.PlainText));
    }
}
