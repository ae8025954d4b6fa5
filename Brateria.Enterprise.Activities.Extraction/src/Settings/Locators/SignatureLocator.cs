/*
 * Finds signature regions in PDF documents using one of two backends, chosen by
 * SignatureModelType. The local backend renders each selected page to PNG at RenderDpi, runs an
 * ONNX detector on it and turns each box into an alternative with page-relative coordinates. The
 * external backend posts each PDF to an HTTP service and polls every returned task until it ends.
 * It then fetches the results into a shared list and converts each prediction. A CountdownEvent
 * sized to the document count is signalled by HandleResponse when a task ends, and the external
 * path waits on it before reading that list. SaveToXml and LoadFromXml persist the settings, and
 * Validate with GetOnnxSettingsErrors checks them.
 */
#region

using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using RestSharp;
using SkiaSharp;
using Document = Brateria.Enterprise.Common.Document;
using Page = Brateria.Enterprise.Common.Page;

#endregion

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

[Serializable]
public class SignatureLocator : BaseLocator
{
    /// <summary>
    /// Values are written to XML as integers and cast back on load, so the numbers must stay
    /// stable.
    /// </summary>
    public enum SignatureModelTypes
    {
        [Description("Local Onnx")] LocalOnnx = 0,

        [Description("External Python")] ExternalPython = 1
    }

    public override LocatorTypes LocatorType => LocatorTypes.SignatureLocator;

    /// <summary>
    /// This default also applies when loaded XML has no SignatureModelType node.
    /// </summary>
    public SignatureModelTypes SignatureModelType { get; set; } = SignatureModelTypes.ExternalPython;

    public string ModelPath { get; set; }
    public SignatureOnnxModelFamilies OnnxModelFamily { get; set; }
    public string HostAddress { get; set; }

    /// <summary>
    /// Only used as an argument to HttpPoller when a status poller is created.
    /// </summary>
    public int MaxTimeOut { get; set; }

    /// <summary>
    /// Passed to HttpPoller and compared with poller.ElapsedTime in HandleResponse to decide when a
    /// still-running task is given up.
    /// </summary>
    public int TimeToLive { get; set; } = 1800000;

    /// <summary>
    /// In the local path this is the minimum model score (0 to 1) passed to the detector. In the
    /// external path it is sent as the "confidence" query value.
    /// </summary>
    public double ConfidenceLevel { get; set; }
    /// <summary>
    /// Also converts PaddingMillimeters to pixels: 2 mm at 150 DPI is 2 * 150 / 25.4 ≈ 11.8 px.
    /// </summary>
    public int RenderDpi { get; set; } = 150;
    public bool UseTiling { get; set; }
    public int TileSize { get; set; } = 1024;
    /// <summary>
    /// Checked against 0 to 0.5 only while UseTiling is on.
    /// </summary>
    public double TileOverlap { get; set; } = 0.2;
    public double NmsIouThreshold { get; set; } = 0.45;
    public double PaddingMillimeters { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var elementSettings = base.SaveToXml(xml);

        var xmlElementSignatureModelType = xml.CreateElement("SignatureModelType");
        // The enum is stored as its integer value so LoadFromXml can cast it back directly.
        xmlElementSignatureModelType.InnerText = ((int)SignatureModelType).ToString();
        elementSettings.AppendChild(xmlElementSignatureModelType);

        var xmlElementModelPath = xml.CreateElement("ModelPath");
        xmlElementModelPath.InnerText = ModelPath;
        elementSettings.AppendChild(xmlElementModelPath);

        var xmlElementHostAddress = xml.CreateElement("HostAddress");
        xmlElementHostAddress.InnerText = HostAddress;
        elementSettings.AppendChild(xmlElementHostAddress);

        var xmlElement = xml.CreateElement("MaxTimeOut");
        xmlElement.InnerText = MaxTimeOut.ToString();
        elementSettings.AppendChild(xmlElement);

        xmlElement = xml.CreateElement("TimeToLive");
        xmlElement.InnerText = TimeToLive.ToString();
        elementSettings.AppendChild(xmlElement);

        xmlElement = xml.CreateElement("ConfidenceLevel");
        // Invariant culture keeps the text independent of the thread culture, so 0.5 is written as
        // "0.5" and not "0,5".
        xmlElement.InnerText = ConfidenceLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
        elementSettings.AppendChild(xmlElement);

        // The tuple array boxes every value as object. Convert.ToString with invariant culture
        // then formats ints, doubles and bools uniformly. The enum is cast to int first so it is
        // stored as a number.
        foreach (var (name, value) in new (string Name, object Value)[]
                 {
                     ("OnnxModelFamily", (int)OnnxModelFamily),
                     ("RenderDpi", RenderDpi),
                     ("UseTiling", UseTiling),
                     ("TileSize", TileSize),
                     ("TileOverlap", TileOverlap),
                     ("NmsIouThreshold", NmsIouThreshold),
                     ("PaddingMillimeters", PaddingMillimeters)
                 })
        {
            var element = xml.CreateElement(name);
            element.InnerText = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            elementSettings.AppendChild(element);
        }

        return elementSettings;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        // XML without this node loads as ExternalPython instead of depending on the optional flag.
        var hasSignatureModelType = xnMain.SelectSingleNode("SignatureModelType") != null;
        SignatureModelType = hasSignatureModelType
            ? (SignatureModelTypes)SettingsLoader.LoadInteger(xnMain, "SignatureModelType", optional)
            : SignatureModelTypes.ExternalPython;
        ModelPath = xnMain.SelectSingleNode("ModelPath") == null
            ? string.Empty
            : SettingsLoader.LoadString(xnMain, "ModelPath", optional);
        // These four are read without a presence check, so a missing node is handled by
        // SettingsLoader according to optional.
        HostAddress = SettingsLoader.LoadString(xnMain, "HostAddress", optional);
        MaxTimeOut = SettingsLoader.LoadInteger(xnMain, "MaxTimeOut", optional);
        TimeToLive = SettingsLoader.LoadInteger(xnMain, "TimeToLive", optional);
        ConfidenceLevel = SettingsLoader.LoadDouble(xnMain, "ConfidenceLevel", optional);
        // The newer nodes below fall back to the same defaults as the property initializers when
        // absent, so older saved settings keep their behaviour.
        OnnxModelFamily = xnMain.SelectSingleNode("OnnxModelFamily") == null
            ? default(SignatureOnnxModelFamilies)
            : (SignatureOnnxModelFamilies)SettingsLoader.LoadInteger(xnMain, "OnnxModelFamily", optional);
        RenderDpi = xnMain.SelectSingleNode("RenderDpi") == null ? 150
            : SettingsLoader.LoadInteger(xnMain, "RenderDpi", optional);
        // A missing node means tiling is off.
        UseTiling = xnMain.SelectSingleNode("UseTiling") != null &&
                    SettingsLoader.LoadBoolean(xnMain, "UseTiling", optional);
        TileSize = xnMain.SelectSingleNode("TileSize") == null ? 1024
            : SettingsLoader.LoadInteger(xnMain, "TileSize", optional);
        TileOverlap = xnMain.SelectSingleNode("TileOverlap") == null ? 0.2
            : SettingsLoader.LoadDouble(xnMain, "TileOverlap", optional);
        NmsIouThreshold = xnMain.SelectSingleNode("NmsIouThreshold") == null
            ? 0.45
            : SettingsLoader.LoadDouble(xnMain, "NmsIouThreshold", optional);
        PaddingMillimeters = xnMain.SelectSingleNode("PaddingMillimeters") == null ? 0
            : SettingsLoader.LoadDouble(xnMain, "PaddingMillimeters", optional);

        return this;
    }

    /// <summary>
    /// Adds backend-specific checks to the base results. ONNX settings are checked only for the
    /// local backend, and only HostAddress for the external one.
    /// </summary>
    public override List<ValidateResult> Validate()
    {
        var result = base.Validate();

        switch (SignatureModelType)
        {
            case SignatureModelTypes.LocalOnnx:
                // An empty path is reported alone; the existence check runs only for a non-empty
                // path.
                if (string.IsNullOrWhiteSpace(ModelPath))
                    result.Add(new ValidateResult("Model path cannot be null"));
                else if (!File.Exists(ModelPath)) result.Add(new ValidateResult("Model path does not exist"));
                result.AddRange(GetOnnxSettingsErrors().Select(error => new ValidateResult(error)));

                break;

            case SignatureModelTypes.ExternalPython:
                if (string.IsNullOrWhiteSpace(HostAddress)) result.Add(new ValidateResult("Host address cannot be null"));

                break;
        }

        return result;
    }

    /// <summary>
    /// Lazily yields one message per violated rule, so callers materialize it with ToList or
    /// Select. IsFinite rejects NaN and infinities before the range tests, because a NaN would fail
    /// both comparisons and slip through.
    /// </summary>
    internal IEnumerable<string> GetOnnxSettingsErrors()
    {
        if (!Enum.IsDefined(OnnxModelFamily))
            yield return "Unsupported signature ONNX model family.";
        if (!double.IsFinite(ConfidenceLevel) || ConfidenceLevel is < 0 or > 1)
            yield return "Confidence level must be between 0 and 1.";
        if (RenderDpi is < 72 or > 600)
            yield return "Render DPI must be between 72 and 600.";
        // Step must be at least 1 because it is the page stride given to ProcessPagesGenerator.
        if (Region is null || Region.Step < 1)
            yield return "The searchable page step must be at least 1.";
        // The tile rules apply only when tiling is on, so out-of-range tile values are ignored
        // while UseTiling is false.
        if (UseTiling && TileSize is < 256 or > 4096)
            yield return "Tile size must be between 256 and 4096 pixels.";
        if (UseTiling && (!double.IsFinite(TileOverlap) || TileOverlap is < 0 or > 0.5))
            yield return "Tile overlap must be between 0 and 0.5.";
        // Zero is excluded, unlike the other ranges.
        if (!double.IsFinite(NmsIouThreshold) || NmsIouThreshold is <= 0 or > 1)
            yield return "NMS IoU threshold must be greater than 0 and at most 1.";
        if (!double.IsFinite(PaddingMillimeters) || PaddingMillimeters is < 0 or > 10)
            yield return "Signature padding must be between 0 and 10 millimeters.";
    }

    /// <summary>
    /// Dispatches on SignatureModelType. Only the local path uses ignorePageRestrictions,
    /// fileCriteria and stopOnFirst.
    /// </summary>
    public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId,
        IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false,
        string fileCriteria = ".*", IDocumentProcess? docProcess = null, bool stopOnFirst = false)
    {
        return SignatureModelType switch
        {
            SignatureModelTypes.LocalOnnx => ExecuteLocalOnnx(docs, processId, progress, ct, ignorePageRestrictions,
                fileCriteria, stopOnFirst),
            SignatureModelTypes.ExternalPython => ExecuteExternalPython(docs, processId, progress, ct),
            _ => throw new InvalidOperationException($"Unsupported signature model type: {SignatureModelType}")
        };
    }

    /// <summary>
    /// Throws on bad settings or bad input instead of returning an empty list, and reports failures
    /// through progress before rethrowing.
    /// </summary>
    private List<IAlternative> ExecuteLocalOnnx(List<WorkflowDocument> docs, int processId,
        IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions, string fileCriteria,
        bool stopOnFirst)
    {
        void Log(string message) =>
            progress?.Report(new ProgressMessage(message, processId, ProgressTypes.Normal));

        // The ONNX checks are repeated here because Execute does not require Validate to have run;
        // all messages are joined into one exception.
        ct.ThrowIfCancellationRequested();
        var settingsErrors = GetOnnxSettingsErrors().ToList();
        if (settingsErrors.Count > 0)
            throw new InvalidOperationException(string.Join(" ", settingsErrors));
        // An empty ModelPath is not among GetOnnxSettingsErrors, so it is checked separately.
        if (string.IsNullOrWhiteSpace(ModelPath))
            throw new InvalidOperationException(
                "Configure a signature ONNX model path before running this locator.");

        var alternatives = new List<IAlternative>();
        try
        {
            // The using declaration disposes the lease when the try block is left, including by
            // exception, after every document has been processed.
            using var lease = SignatureOnnxDetector.Acquire(
                ModelPath,
                OnnxModelFamily);
            var detector = lease.Resource;
            Log(
                $"Signature ONNX model: {Path.GetFileName(ModelPath)}; family: {OnnxModelFamily}; DPI: {RenderDpi}; tiles: {UseTiling}; minimum model score: {ConfidenceLevel.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

            foreach (var targetDoc in docs)
            {
                ct.ThrowIfCancellationRequested();
                // A document with zero or several media stops the whole run, not just that
                // document.
                if (targetDoc.Media.Count != 1)
                    throw new InvalidOperationException(
                        "Local signature detection requires exactly one PDF medium per document.");

                var medium = targetDoc.Media[0];
                var fileName = Path.GetFileName(medium.FileName);
                // The pattern is matched against the file name only, case-insensitively, with a
                // 2-second timeout. The default ".*" matches every file. Non-matching documents
                // are skipped before the PDF check, so they are never rejected.
                if (!Regex.IsMatch(fileName, fileCriteria, RegexOptions.IgnoreCase,
                        TimeSpan.FromSeconds(2)))
                    continue;
                if (!string.Equals(Path.GetExtension(medium.FileName), ".pdf",
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Local signature detection requires PDF input.");

                using var pdf = new Aspose.Pdf.Document(medium.FileName);
                // Page numbers come back 1-based. Ignoring restrictions requests "1-N" with step
                // 1, which selects every page.
                var pages = ProcessPagesGenerator.GenerateProcessPages(
                    ignorePageRestrictions ? "1-N" : Region.SearchablePages, pdf.Pages.Count,
                    ignorePageRestrictions ? 1 : Region.Step);
                foreach (var pageNumber in pages)
                {
                    // The zero-based index is what the alternatives carry. Aspose's page
                    // collection is 1-based, hence zeroBased + 1 below.
                    var zeroBased = pageNumber - 1;
                    if (zeroBased < 0 || zeroBased >= pdf.Pages.Count)
                        throw new InvalidOperationException(
                            "The signature locator contains an invalid page number.");
                    ct.ThrowIfCancellationRequested();

                    // The page is rendered into memory and the stream rewound, because
                    // SKBitmap.Decode reads from the current position.
                    using var rendered = new MemoryStream();
                    new PngDevice(new Resolution(RenderDpi)).Process(pdf.Pages[zeroBased + 1], rendered);
                    rendered.Position = 0;
                    using var image = SKBitmap.Decode(rendered) ??
                                      throw new InvalidOperationException(
                                          $"Could not render signature detection page {zeroBased + 1}.");

                    var boxes = detector.Detect(image, ConfidenceLevel, NmsIouThreshold, UseTiling, TileSize,
                        TileOverlap, ct);
                    foreach (var box in boxes)
                    {
                        // Padding is converted to pixels of this render. For example, 1 mm at 300
                        // DPI gives 300 / 25.4 ≈ 11.8 px.
                        var alternative = CreateAlternative(box, image.Width, image.Height, zeroBased,
                            PaddingMillimeters * RenderDpi / 25.4);
                        alternative.FileNameFull = medium.FileName;
                        // Index 0 is always present because CreateAlternative builds exactly one
                        // detection.
                        alternative.VisualDetections[0].ModelName = Path.GetFileName(ModelPath);
                        alternative.VisualDetections[0].ModelSha256 = detector.ModelSha256;
                        alternatives.Add(alternative);
                    }

                    Log(
                        $"Page {zeroBased + 1}: {boxes.Count} signature suggestion(s). Model scores are not calibrated probabilities.");
                    // Checked after a whole page, so every box on the first page with hits is
                    // returned, not only the first box.
                    if (stopOnFirst && alternatives.Count > 0) return alternatives;
                }
            }

            return alternatives;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Other errors are reported at error level and then rethrown to the caller.
            progress?.Report(new ProgressMessage($"Local signature detection failed: {exception.Message}",
                processId, ProgressTypes.Error));
            throw;
        }
    }

    /// <summary>
    /// Pads the box by paddingPixels, clamps it to the image and divides by the image size to get
    /// fractions between 0 and 1. For example, Left 100 with padding 20 on width 1000 gives 0.08,
    /// and Right 990 + 20 clamps to 1000, giving 1.0. The detection evidence keeps the unpadded
    /// box. The word and alternative get the score times 100, while Score keeps the raw 0–1 value.
    /// </summary>
    internal static Alternative CreateAlternative(SignatureOnnxDetector.SignatureBox box, int imageWidth,
        int imageHeight, int pageIndex, double paddingPixels)
    {
        var left = Math.Max(0, box.Left - paddingPixels) / imageWidth;
        var top = Math.Max(0, box.Top - paddingPixels) / imageHeight;
        var right = Math.Min(imageWidth, box.Right + paddingPixels) / imageWidth;
        var bottom = Math.Min(imageHeight, box.Bottom + paddingPixels) / imageHeight;
        var ocrWord = new OcrWord
        {
            Confidence = box.Confidence * 100, Left = left, Top = top, Width = right - left, Height = bottom - top,
            PageIndex = pageIndex
        };
        var alternative = new Alternative
        {
            PageIndex = pageIndex, Confidence = ocrWord.Confidence, Line = new OcrLine { PageIndex = pageIndex, Words = [ocrWord] },
            ForcePreventZoneRemovalShrink = true,
            VisualDetections =
            [
                new VisualDetectionEvidence
                {
                    ObjectType = "signature", Score = box.Confidence, PageIndex = pageIndex,
                    Left = (double)box.Left / imageWidth,
                    Top = (double)box.Top / imageHeight, Width = (double)(box.Right - box.Left) / imageWidth,
                    Height = (double)(box.Bottom - box.Top) / imageHeight
                }
            ]
        };
        return alternative;
    }

    /// <summary>
    /// Never throws: every failure is logged and the alternatives gathered so far (none before the
    /// wait) are returned. All documents are checked before any request is sent, and one bad
    /// document ends the run for all.
    /// </summary>
    private List<IAlternative> ExecuteExternalPython(List<WorkflowDocument> docs, int processId,
        IProgress<ProgressMessage> progress, CancellationToken ct)
    {
        var alternatives = new List<IAlternative>();
        try
        {
            foreach (var doc in docs)
            {
                if (doc.Media.Count > 1)
                {
                    LogInfo("Media cannot be larger than one. Skipping file for signature extraction.");
                    return alternatives;
                }

                var medium = doc.Media.FirstOrDefault();

                if (!Path.GetExtension(medium.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    LogInfo(
                        "Media is not of type pdf, make sure media is of type pdf. Skipping file for signature extraction.");
                    return alternatives;
                }
            }

            // One client is shared by all requests and pollers. The countdown starts at the
            // document count, so each task must signal exactly once for Wait to return.
            var client = new RestClient(HostAddress);
            var doneSignal = new CountdownEvent(docs.Count);
            var pollers = new List<HttpPoller<string>>(docs.Count);
            var results = new List<Document>();
            foreach (var doc in docs)
            {
                var medium = doc.Media.FirstOrDefault();

                var request = new RestRequest("predict", Method.Post);

                var confLevel = ConfidenceLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);

                request.AddParameter("confidence", confLevel, ParameterType.QueryString);

                request.AddFile("file", medium.FileName, "application/pdf");

                // The submit call is synchronous. A 201 response carries the task id as a JSON
                // string.
                var response = client.Execute(request);

                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.Created:
                        var taskId = new TaskId
                        {
                            Value = JsonConvert.DeserializeObject<string>(response.Content)
                        };

                        // Only a GUID-shaped id starts a poller; anything else ends the run.
                        if (Guid.TryParse(taskId.Value, out var result))
                        {
                            // The poller shares the countdown and results list, which
                            // HandleResponse updates when the task finishes.
                            var poller = CreatePoller(taskId, doneSignal, client, results, LogInfo);
                            pollers.Add(poller);
                            LogInfo("Starting http poller to brateria-signature-ai");
                            poller.Start();
                        }
                        else
                        {
                            LogInfo("The response returned by the signature api is not of type Guid. The response is: " +
                                     taskId.Value);
                            return alternatives;
                        }

                        break;

                    case System.Net.HttpStatusCode.InternalServerError:
                        LogError("An error occurred on the signature server while trying to create a task.");
                        return alternatives;

                    default:
                        progress.Report(new ProgressMessage(
                            $"Unhandled response code from the server, response code was {response.StatusCode}",
                            processId, default(ProgressTypes)));
                        return alternatives;
                }
            }

            // Blocks until every task has signalled; this Wait itself has no timeout.
            doneSignal.Wait();

            // Flattens documents into pages and pages into predictions, tagging each prediction
            // with its page's Index.
            var predictions = results
                .SelectMany(document => { return document.Pages.SelectMany(page => { return page.Predictions.Select(prediction => { return new { page.Index, Prediction = prediction }; }); }); });

            foreach (var prediction in predictions)
            {
                // Coordinates are read as [x1, y1, x2, y2]: [10, 20, 110, 70] gives left 10, top
                // 20, width 100, height 50. They are used as returned, without the normalization
                // the local path applies.
                var left = prediction.Prediction.Coordinates[0];
                var top = prediction.Prediction.Coordinates[1];
                var height = prediction.Prediction.Coordinates[3] - prediction.Prediction.Coordinates[1];
                var width = prediction.Prediction.Coordinates[2] - prediction.Prediction.Coordinates[0];
                var prob = prediction.Prediction.Probability;
                var pageIndex = prediction.Index;

                // Probability is scaled by 100, matching the local path's confidence scale.
                var ocrWord = new OcrWord { Confidence = prob * 100, Height = height, Width = width, Left = left, Top = top, PageIndex = pageIndex };
                var line = new OcrLine { PageIndex = pageIndex };
                line.Words.Add(ocrWord);
                var alternative = new Alternative { PageIndex = pageIndex, Confidence = prob * 100, Line = line };

                alternatives.Add(alternative);
            }

            return alternatives;

            void LogError(string error)
            {
                progress.Report(new ProgressMessage(error, processId, ProgressTypes.Error));
            }

            void LogInfo(string info)
            {
                progress.Report(new ProgressMessage(info, processId, ProgressTypes.Normal));
            }
        }
        catch (Exception unhandledException)
        {
            // The full exception text is logged and the list returned, unlike the local path,
            // which rethrows.
            progress.Report(new ProgressMessage($"Unhandled exception occurred: {unhandledException}", processId,
                ProgressTypes.Error));

            return alternatives;
        }
    }

    /// <summary>
    /// Builds a poller for the "status" endpoint of one task. Every poll result is routed to
    /// HandleResponse with the same shared state.
    /// </summary>
    private HttpPoller<string> CreatePoller(TaskId taskId, CountdownEvent countdown, RestClient client,
        List<Document> results, Action<string> logInfo)
    {
        var poller = new HttpPoller<string>(client, "status", taskId, 500, MaxTimeOut, TimeToLive);

        poller.OnPollCompleted += response =>
        {
            // A non-OK status is only logged. The body is still handed on, so its state decides
            // what happens next.
            if (!response.StatusCode.Equals(System.Net.HttpStatusCode.OK))
            {
                logInfo.Invoke(
                    $"Invalid response code from host, please check the logs received {response.StatusCode}");
            }

            HandleResponse(response.Content, taskId, poller, countdown, client, results, logInfo);
        };

        return poller;
    }

    /// <summary>
    /// Maps the task state in the body to an action. Every terminal branch signals the countdown
    /// once, and most also set HasCompleted.
    /// </summary>
    private void HandleResponse(string content, TaskId taskId, HttpPoller<string> poller, CountdownEvent countdown,
        RestClient client, List<Document> results, Action<string> logInfo)
    {
        // An empty body normally keeps the task open; see the comment below for when it closes it.
        if (string.IsNullOrEmpty(content))
        {
            logInfo.Invoke("Response from host was null or empty");
            // At the time to live the poller has stopped, so a host that no longer answers ends
            // the task here, or Wait would never return.
            if (poller.HasCompleted) countdown.Signal();
            return;
        }

        string response;

        // Content that is not a JSON string becomes "ERROR", which falls through to the default
        // branch and ends the task.
        try
        {
            response = JsonConvert.DeserializeObject<string>(content);
        }
        catch (Exception)
        {
            logInfo.Invoke("JSON deserialization exception.");
            response = "ERROR";
        }

        switch (response)
        {
            // Fetches the result with task_id in the query string. A failed fetch is only logged,
            // so the task still signals and Wait can return, but this document adds nothing.
            case "SUCCESS":
                var resultRequest = new RestRequest("result");

                resultRequest.AddParameter(taskId.Key, taskId.Value, taskId.ParameterType);

                try
                {
                    var resultResponse = client.Execute(resultRequest);

                    results.Add(JsonConvert.DeserializeObject<Document>(resultResponse.Content));
                }
                catch (Exception)
                {
                    logInfo.Invoke("Could not read the task result from the host.");
                }

                poller.HasCompleted = true;

                countdown.Signal();

                break;
            case "PENDING":
                // The task is given up only when ElapsedTime has reached TimeToLive and the poller
                // reports completion. Otherwise the branch just breaks and polling continues.
                if (poller.ElapsedTime < TimeToLive || !poller.HasCompleted) break;

                logInfo.Invoke($"Task exceeded runtime of {TimeToLive} seconds");

                countdown.Signal();

                break;
            // Same expiry rule as PENDING.
            case "STARTED":
            case "RETRY":
                if (poller.ElapsedTime < TimeToLive || !poller.HasCompleted) break;

                logInfo.Invoke($"Task exceeded runtime of {TimeToLive} seconds");

                countdown.Signal();

                break;
            case "FAILURE":
                logInfo.Invoke("Task failed to complete please check the logs");

                poller.HasCompleted = true;

                countdown.Signal();

                break;
            // Also reached for the "ERROR" placeholder set after a deserialization failure.
            default:
                logInfo.Invoke("Host returned an invalid state.");

                poller.HasCompleted = true;

                countdown.Signal();

                break;
        }
    }
}

/// <summary>
/// Carries a task id as a query-string parameter named task_id. It is passed to the status poller
/// and used directly on the result request.
/// </summary>
public class TaskId : IParameter<string>
{
    public string Key => "task_id";
    public string Value { get; init; }

    public ParameterType ParameterType => ParameterType.QueryString;
}
