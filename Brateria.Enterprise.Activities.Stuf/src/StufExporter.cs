/*
 * Exports each document of a document process to a SOAP service in two calls per document. First a
 * genereerDocumentIdentificatie_Di02 request asks the service for a new document identification.
 * Then an edcLk01 message uploads the document's first media file as base64, with metadata, under
 * that identification and linked to a case identification. Execute drives the loop synchronously
 * and stores the populator and process in properties that both message builders read when
 * resolving setting values through ConvertText. Progress, the upload request and response, and
 * errors go to the progress sink, and errors are rethrown, so a failed document ends the loop.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Stuf.Settings;

namespace Brateria.Enterprise.Activities.Stuf;

public class StufExporter : IActivity, IDisposable
{
    /// <summary>
    /// Number of base64 characters kept when an upload request is logged; longer content is cut to
    /// this prefix by ShortenBase64ForLogging.
    /// </summary>
    private const int Base64LogPreviewLength = 128;
    /// <summary>
    /// Receives status text, logged request and response bodies, and error reports for the whole
    /// export.
    /// </summary>
    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Shared client used for every request when no client certificate path is configured, and
    /// disposed by Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Set by Execute and read by both message builders, so the builders only work after Execute
    /// has assigned it.
    /// </summary>
    private IFieldPopulator FieldPop { get; set; }
    /// <summary>
    /// Also passed to every ConvertText call, so field values are resolved against whichever
    /// document is currently selected on it.
    /// </summary>
    private IDocumentProcess DocProcess { get; set; }

    /// <summary>
    /// Uses a caller-supplied client and rejects null; Dispose still disposes that client.
    /// </summary>
    public StufExporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct, HttpClient httpClient)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Creates its own client, which Dispose releases.
    /// </summary>
    public StufExporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
        _httpClient = new HttpClient();
    }

    /// <summary>
    /// Runs the two-step export for every document and blocks on each async call in turn, so
    /// documents are sent one after another. The result is always true; failures surface only as
    /// exceptions.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        FieldPop = pop;
        DocProcess = docProcess;
        // The settings profile is used as a StufExportSettings by both request methods.
        var settings = baseSettings as StufExportSettings;

        try
        {
            foreach (var wfd in docProcess.CurrentExportDocumentsAll)
            {
                // The document must be selected before the messages are built, because every
                // ConvertText call receives DocProcess and reads field values through it.
                DocProcess.SelectedDocument = wfd;
                _progress.Report(new ProgressMessage("Requesting ID for doc '" + wfd.StoredName + "'"));
                // GetAwaiter().GetResult() rethrows the task's original exception rather than an
                // AggregateException, so callers see the same exception the request method threw.
                var newDocId = ExecuteRequestDi02Async(settings).GetAwaiter().GetResult();
                _progress.Report(new ProgressMessage("Uploading doc with ID '" + newDocId + "'"));
                // Needs the identification returned by the Di02 call, which is why the two
                // requests cannot run in the opposite order.
                ExecuteRequestEdcLk01Async(settings, newDocId, wfd).GetAwaiter().GetResult();
                DocProcess.SelectedDocument = null;
            }
        }
        finally
        {
            // Clears the selection also when a request throws partway through the loop, so no
            // document stays selected after the method leaves.
            DocProcess.SelectedDocument = null;
        }

        return true;
    }

    /// <summary>
    /// Sends the Di02 message and returns the text of the identificatie element from the reply.
    /// </summary>
    private async Task<string> ExecuteRequestDi02Async(StufExportSettings settings)
    {
        var request = BuildMessageDi02(settings);
        var httpRequest = CreateHttpRequestMessage(settings.EndPointUrlDi02, settings, request);
        // A certificate client is built only when a certificate path is set; the using declaration
        // disposes it when this method finishes, while the shared client stays open.
        using var ownedClient = string.IsNullOrWhiteSpace(settings.ClientCertificatePath) ? null : CreateHttpClientWithCertificate(settings);
        var clientWithCert = ownedClient ?? _httpClient;
        try
        {
            var response = await clientWithCert.SendAsync(httpRequest, _ct);
            // A non-success HTTP status throws here and is handled by the catch below like any
            // other failure.
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync(_ct);
            var document = new XmlDocument();
            document.LoadXml(content);

            // Walks from the document root down five levels, taking the last child at each level,
            // which for a SOAP reply runs Envelope, Body, response element, and so on to the
            // innermost last element.
            var docId = document.SelectSingleNode("/").LastChild.LastChild.LastChild.LastChild.LastChild;
            // If the element reached is not named identificatie, case ignored, the whole reply is
            // put into the exception message.
            if (!docId.LocalName.Equals("identificatie", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Error parsing soap result: " + content);
            }

            return docId.InnerText;
        }
        catch (Exception ex)
        {
            // Reports the message, the inner exception and the exception object, then rethrows
            // with the original stack trace.
            _progress.Report(new ProgressMessage("Error genereerDocumentIdentificatie_Di02 : " + ex.Message + " - " + ex.InnerException, ex, true, _processId));
            throw;
        }
    }

    /// <summary>
    /// Returns the request unchanged unless it contains a ns:inhoud element whose content is longer
    /// than 128 characters. Only the first such element is shortened. For example, an opening tag
    /// followed by 500 base64 characters and the closing tag becomes the opening tag, the first 128
    /// characters, a marker reading original length 500 characters, and then the closing tag and
    /// the rest of the request.
    /// </summary>
    internal static string ShortenBase64ForLogging(string request)
    {
        var contentTagIndex = request.IndexOf("<ns:inhoud", StringComparison.Ordinal);
        if (contentTagIndex < 0)
        {
            return request;
        }

        // IndexOf returns -1 when no '>' follows the tag, so the +1 turns that case into 0, which
        // the next check catches.
        var contentStartIndex = request.IndexOf('>', contentTagIndex) + 1;
        // The search starts after the opening tag. A missing closing tag gives -1, which is below
        // contentStartIndex and leaves the request unchanged.
        var contentEndIndex = request.IndexOf("</ns:inhoud>", contentStartIndex, StringComparison.Ordinal);
        if (contentStartIndex == 0 || contentEndIndex < contentStartIndex)
        {
            return request;
        }

        var base64Length = contentEndIndex - contentStartIndex;
        // Content of 128 characters or fewer is logged in full, since cutting it would save
        // nothing.
        if (base64Length <= Base64LogPreviewLength)
        {
            return request;
        }

        // Capacity is the text kept outside the content plus the 128-character preview plus 80
        // characters of room for the marker.
        var builder = new StringBuilder(request.Length - base64Length + Base64LogPreviewLength + 80);
        builder.Append(request, 0, contentStartIndex);
        builder.Append(request, contentStartIndex, Base64LogPreviewLength);
        builder.Append($"...[base64 truncated; original length: {base64Length} characters]");
        // Copies from the start of the closing tag to the end, so the envelope after the content
        // stays intact.
        builder.Append(request, contentEndIndex, request.Length - contentEndIndex);
        return builder.ToString();
    }

    /// <summary>
    /// Sends the upload message for one document and reports both the shortened request and the raw
    /// reply text.
    /// </summary>
    private async Task ExecuteRequestEdcLk01Async(StufExportSettings settings, string newDocId, WorkflowDocument wfd)
    {
        var request = BuildMessageEdcLk01(settings, newDocId, wfd);
        // Unlike the Di02 call, this request carries a SOAPAction header with the edcLk01
        // operation URI.
        var httpRequest = CreateHttpRequestMessage(settings.EndPointUrlEdcLk01, settings, request, "http://www.egem.nl/StUF/sector/zkn/0310/voegZaakdocumentToe_Lk01");
        using var ownedClient = string.IsNullOrWhiteSpace(settings.ClientCertificatePath) ? null : CreateHttpClientWithCertificate(settings);
        var clientWithCert = ownedClient ?? _httpClient;
        try
        {
            // Logged before sending, so the request shows up in the log even when the call fails.
            _progress.Report(new ProgressMessage(ShortenBase64ForLogging(request), _processId));
            var response = await clientWithCert.SendAsync(httpRequest, _ct);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync(_ct);
            _progress.Report(new ProgressMessage(content));
        }
        catch (Exception ex)
        {
            // Same handling as the Di02 step, except that the third argument here is false.
            _progress.Report(new ProgressMessage("Error voegZaakdocumentToe_Lk01 : " + ex.Message + " - " + ex.InnerException, ex, false, _processId));
            throw;
        }
    }

    /// <summary>
    /// A new handler and client are built for every request that uses a client certificate, and the
    /// certificate is reloaded from file each time. Without one, the callers use the shared client.
    /// The callers' using declarations dispose the client together with its handler.
    /// </summary>
    private HttpClient CreateHttpClientWithCertificate(StufExportSettings settings)
    {
        // A fresh handler per call; the returned client takes it over, and the callers dispose
        // that client.
        var httpClientHandler = new HttpClientHandler();

        if (!string.IsNullOrWhiteSpace(settings.ClientCertificatePath))
        {
            try
            {
                // Loads a PKCS#12 file using the configured password, with keys stored in the
                // default key set.
                var certificate = X509CertificateLoader.LoadPkcs12FromFile(
                    settings.ClientCertificatePath,
                    settings.ClientCertificatePassword,
                    X509KeyStorageFlags.DefaultKeySet);
                httpClientHandler.ClientCertificates.Add(certificate);
                // Server certificates are then checked by OnCertificateValidation, which also logs
                // the details of a rejected certificate.
                httpClientHandler.ServerCertificateCustomValidationCallback = OnCertificateValidation;
            }
            catch (Exception ex)
            {
                // Only the message of the original failure is kept, together with the file path;
                // the original exception is not attached as an inner exception.
                throw new Exception("Error loading certificate '" + settings.ClientCertificatePath + "' : " + ex.Message);
            }
        }

        return new HttpClient(httpClientHandler);
    }

    /// <summary>
    /// Wraps a SOAP envelope in a POST with a UTF-8 text/xml body. The settings parameter is not
    /// read.
    /// </summary>
    private HttpRequestMessage CreateHttpRequestMessage(string url, StufExportSettings settings, string soapEnvelope, string soapAction = "")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml")
        };

        // An empty action, the default used by the Di02 call, sends no SOAPAction header at all.
        if (!string.IsNullOrEmpty(soapAction))
        {
            request.Headers.Add("SOAPAction", soapAction);
        }

        return request;
    }

    /// <summary>
    /// Accepts a server certificate only when there are no SSL policy errors.
    /// </summary>
    private bool OnCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        // On any policy error it logs subject, issuer, expiry, hash, key and serial number, so a
        // rejected connection can be diagnosed from the log.
        if (errors != SslPolicyErrors.None)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Server certificate validation failed: ");
            sb.AppendLine($"Subject: {certificate.Subject}");
            sb.AppendLine($"Expiration date: {certificate.GetExpirationDateString()}");
            sb.AppendLine($"Issuer: {certificate.Issuer}");
            sb.AppendLine($"Key algorithm: {certificate.GetKeyAlgorithm()}");
            sb.AppendLine($"Certificate hash: {certificate.GetCertHashString()}");
            sb.AppendLine($"Public key: {certificate.GetPublicKeyString()}");
            sb.AppendLine($"Serial number: {certificate.GetSerialNumberString()}");
            sb.AppendLine($"SSL policy errors: {errors}");
            // Reported with the Error progress type; the handshake then fails because false is
            // returned below.
            _progress.Report(new ProgressMessage(sb.ToString(), _processId, ProgressTypes.Error));
        }
        return errors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Builds the Di02 request: an empty SOAP header and a body holding only stuurgegevens, with
    /// sender and receiver values taken from settings fields and run through ConvertText.
    /// </summary>
    private string BuildMessageDi02(StufExportSettings settings)
    {
        string message = null;

        // The writer fills this stream; its bytes are decoded after the writer is closed.
        using var ms = new MemoryStream();
        // Passing false writes no byte order mark, so the decoded string starts directly with the
        // XML declaration.
        var encoding = new UTF8Encoding(false);

        // Closing the writer at the end of this block flushes it into the stream before
        // ms.ToArray() reads it.
        using (var xw = new XmlTextWriter(ms, encoding))
        {
            xw.WriteStartDocument();

            // <soapenv:Envelope ...
            xw.WriteStartElement("soapenv:Envelope");
            // Declares the soapenv prefix used by the Header and Body elements written next.
            xw.WriteAttributeString("xmlns", "soapenv", null, "http://schemas.xmlsoap.org/soap/envelope/");

            // <soapenv:Header/>
            xw.WriteStartElement("soapenv", "Header", null);
            xw.WriteEndElement(); // Header

            // <soapenv:Body>
            xw.WriteStartElement("soapenv", "Body", null);


            // <ZKN:genereerDocumentIdentificatie_Di02 ...
            xw.WriteStartElement("ZKN", "genereerDocumentIdentificatie_Di02", "http://www.egem.nl/StUF/sector/zkn/0310");
            // Explicit namespace declarations on the operation element; only the ZKN and StUF
            // prefixes are used by elements written below.
            xw.WriteAttributeString("xmlns", "ZKN", null, "http://www.egem.nl/StUF/sector/zkn/0310");
            xw.WriteAttributeString("xmlns", "BG", null, "http://www.egem.nl/StUF/sector/bg/0310");
            xw.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
            xw.WriteAttributeString("xmlns", "gml", null, "http://www.opengis.net/gml");
            xw.WriteAttributeString("xmlns", "xlink", null, "http://www.w3.org/1999/xlink");
            xw.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

            // <ZKN:stuurgegevens>
            xw.WriteStartElement("ZKN", "stuurgegevens", null);

            xw.WriteElementString("StUF", "berichtcode", null, "Di02");
            xw.WriteStartElement("StUF", "zender", null);
            xw.WriteElementString("StUF", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Organisatie"), DocProcess));
            xw.WriteElementString("StUF", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Applicatie"), DocProcess));
            xw.WriteEndElement(); // Zender
            xw.WriteStartElement("StUF", "ontvanger", null);
            xw.WriteElementString("StUF", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Organisatie"), DocProcess));
            xw.WriteElementString("StUF", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Applicatie"), DocProcess));
            xw.WriteElementString("StUF", "administratie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Administratie"), DocProcess));
            xw.WriteEndElement(); // Ontvanger
            // A new GUID per message, so the Di02 and edcLk01 messages for one document carry
            // different reference numbers.
            xw.WriteElementString("StUF", "referentienummer", null, Guid.NewGuid().ToString());
            // Local time as 17 digits: four-digit year, then month, day, hour, minute and second
            // with two digits each, then three digits of milliseconds.
            xw.WriteElementString("StUF", "tijdstipBericht", null, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            xw.WriteElementString("StUF", "functie", null, "genereerDocumentidentificatie");

            xw.WriteEndElement(); // stuurgegevens
            xw.WriteEndElement(); // genereerDocumentIdentificatie_Di02
            xw.WriteEndElement(); // soapenv:Body
            xw.WriteEndElement(); // soapenv:Envelope
        }

        // Reparsing the written bytes makes LoadXml throw if the envelope is not well-formed, and
        // OuterXml then returns it as a single string.
        var xmlOut = Encoding.UTF8.GetString(ms.ToArray());
        var doc = new XmlDocument();
        doc.LoadXml(xmlOut);
        message = doc.OuterXml;

        return message;
    }

    /// <summary>
    /// Builds the upload message: stuurgegevens, parameters, and an object element holding the new
    /// identification, optional metadata, the file content and the link to the case.
    /// </summary>
    private string BuildMessageEdcLk01(StufExportSettings settings, string newDocId, WorkflowDocument wfd)
    {
        string message = null;

        using var ms = new MemoryStream();
        var encoding = new UTF8Encoding(false);

        using (var xw = new XmlTextWriter(ms, encoding))
        {
            xw.WriteStartDocument();

            // <soapenv:Envelope ...
            xw.WriteStartElement("soapenv:Envelope");
            xw.WriteAttributeString("xmlns", "soapenv", null, "http://schemas.xmlsoap.org/soap/envelope/");
            // The ns prefix declared here is the one ShortenBase64ForLogging searches for in the
            // ns:inhoud tag.
            xw.WriteAttributeString("xmlns", "ns", null, "http://www.egem.nl/StUF/sector/zkn/0310");
            xw.WriteAttributeString("xmlns", "stuf", null, "http://www.egem.nl/StUF/StUF0301");

            // <soapenv:Header/>
            xw.WriteStartElement("soapenv", "Header", null);
            xw.WriteEndElement(); // Header

            // <soapenv:Body>
            xw.WriteStartElement("soapenv", "Body", null);


            // <ns:edcLk01 ...
            xw.WriteStartElement("ns", "edcLk01", "http://www.egem.nl/StUF/sector/zkn/0310");
            xw.WriteAttributeString("xmlns", "xm", null, "http://www.w3.org/2005/05/xmlmime");
            // The prefix a is bound to the same namespace URI as stuf; the elements below use a.
            xw.WriteAttributeString("xmlns", "a", null, "http://www.egem.nl/StUF/StUF0301");

            // <ns:stuurgegevens>
            xw.WriteStartElement("ns", "stuurgegevens", null);

            xw.WriteElementString("a", "berichtcode", null, "Lk01");
            xw.WriteStartElement("a", "zender", null);
            xw.WriteElementString("a", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Organisatie"), DocProcess));
            xw.WriteElementString("a", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Zender.Applicatie"), DocProcess));
            xw.WriteEndElement(); // Zender

            xw.WriteStartElement("a", "ontvanger", null);
            xw.WriteElementString("a", "organisatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Organisatie"), DocProcess));
            xw.WriteElementString("a", "applicatie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Applicatie"), DocProcess));
            xw.WriteElementString("a", "administratie", null, FieldPop.ConvertText(settings.GetFieldValue("Ontvanger.Administratie"), DocProcess));
            xw.WriteEndElement(); // Ontvanger

            xw.WriteElementString("a", "referentienummer", null, Guid.NewGuid().ToString());
            xw.WriteElementString("a", "tijdstipBericht", null, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            // Entity type EDC is written here and again on the object element below.
            xw.WriteElementString("a", "entiteittype", null, "EDC");

            xw.WriteEndElement(); // stuurgegevens

            // <ns:parameters>
            xw.WriteStartElement("ns", "parameters", null);
            // Fixed codes T and I; none of them come from settings.
            xw.WriteElementString("a", "mutatiesoort", null, "T");
            xw.WriteElementString("a", "indicatorOvername", null, "I");
            xw.WriteEndElement(); // parameters

            // <ns:object>
            xw.WriteStartElement("ns", "object", null);
            xw.WriteAttributeString("a", "entiteittype", null, "EDC");
            xw.WriteAttributeString("a", "verwerkingssoort", null, "T");
            
            // The identification obtained from the Di02 reply for this document.
            xw.WriteElementString("ns", "identificatie", null, newDocId);
            // Each optional field is written only when its converted value is non-blank, and
            // ConvertText runs twice for it, once for the check and once for the value.
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Dct.Omschrijving"), DocProcess)))
            {
                xw.WriteElementString("ns", "dct.omschrijving", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Dct.Omschrijving"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Dct.Categorie"), DocProcess)))
            {
                xw.WriteElementString("ns", "dct.categorie", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Dct.Categorie"), DocProcess));
            }
            // creatiedatum is always written; when the setting resolves to blank, the local date
            // is used as eight digits, year, month and day.
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.CreatieDatum"), DocProcess)))
            {
                xw.WriteElementString("ns", "creatiedatum", null, FieldPop.ConvertText(settings.GetFieldValue("Object.CreatieDatum"), DocProcess));
            }
            else
            {
                xw.WriteElementString("ns", "creatiedatum", null, DateTime.Now.ToString("yyyyMMdd"));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.OntvangstDatum"), DocProcess)))
            {
                xw.WriteElementString("ns", "ontvangstdatum", null, FieldPop.ConvertText(settings.GetFieldValue("Object.OntvangstDatum"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Titel"), DocProcess)))
            {
                xw.WriteElementString("ns", "titel", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Titel"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Beschrijving"), DocProcess)))
            {
                xw.WriteElementString("ns", "beschrijving", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Beschrijving"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Formaat"), DocProcess)))
            {
                xw.WriteElementString("ns", "formaat", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Formaat"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Taal"), DocProcess)))
            {
                xw.WriteElementString("ns", "taal", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Taal"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Versie"), DocProcess)))
            {
                xw.WriteElementString("ns", "versie", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Versie"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Status"), DocProcess)))
            {
                xw.WriteElementString("ns", "status", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Status"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.VerzendDatum"), DocProcess)))
            {
                xw.WriteElementString("ns", "verzenddatum", null, FieldPop.ConvertText(settings.GetFieldValue("Object.VerzendDatum"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.VertrouwelijkAanduiding"), DocProcess)))
            {
                xw.WriteElementString("ns", "vertrouwelijkAanduiding", null, FieldPop.ConvertText(settings.GetFieldValue("Object.VertrouwelijkAanduiding"), DocProcess));
            }
            if (!string.IsNullOrWhiteSpace(FieldPop.ConvertText(settings.GetFieldValue("Object.Auteur"), DocProcess)))
            {
                xw.WriteElementString("ns", "auteur", null, FieldPop.ConvertText(settings.GetFieldValue("Object.Auteur"), DocProcess));
            }

            // The file content element; its base64 text is what ShortenBase64ForLogging cuts down
            // when the request is logged.
            xw.WriteStartElement("ns", "inhoud", null);
            // The file name is the converted FileName setting plus the extension of the first
            // media file, so a setting resolving to report and a file ending in .PDF give
            // report.PDF.
            xw.WriteAttributeString("a", "bestandsnaam", null, FieldPop.ConvertText(settings.GetFieldValue("FileName"), DocProcess) + Path.GetExtension(wfd.Media[0].FileName));
            // The MIME type is looked up from the lower-cased extension, so .PDF is looked up as
            // .pdf.
            xw.WriteAttributeString("xm", "contentType", null, MimeTypeMapper.GetMimeType(Path.GetExtension(wfd.Media[0].FileName).ToLower()));
            xw.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            xw.WriteAttributeString("xsi", "type", null, "a:BinaireInhoud");
            // The whole file is read into memory and base64-encoded, which grows it by a third:
            // three input bytes become four characters.
            xw.WriteValue(Convert.ToBase64String(File.ReadAllBytes(wfd.Media[0].FileName)));
            xw.WriteEndElement();

            // Links the document to the case whose identification comes from the ZaakIdentificatie
            // setting.
            xw.WriteStartElement("ns", "isRelevantVoor", null);
            xw.WriteAttributeString("a", "entiteittype", null, "EDCZAK");
            xw.WriteAttributeString("a", "verwerkingssoort", null, "T");
            xw.WriteStartElement("ns", "gerelateerde", null);
            xw.WriteAttributeString("a", "entiteittype", null, "ZAK");
            xw.WriteAttributeString("a", "verwerkingssoort", null, "I");
            xw.WriteElementString("ns", "identificatie", null, FieldPop.ConvertText(settings.GetFieldValue("ZaakIdentificatie"), DocProcess));
            xw.WriteEndElement(); // gerelateerde
            xw.WriteEndElement(); // isRelevantVoor

            xw.WriteEndElement(); // object

            xw.WriteEndElement(); // edcLk01
            xw.WriteEndElement(); // soapenv:Body
            xw.WriteEndElement(); // soapenv:Envelope
        }

        var xmlOut = Encoding.UTF8.GetString(ms.ToArray());
        var doc = new XmlDocument();
        doc.LoadXml(xmlOut);
        message = doc.OuterXml;

        return message;
    }

    /// <summary>
    /// Disposes the shared client, whether the second constructor created it or it was passed to
    /// the first; per-request certificate clients are already disposed by their callers.
    /// </summary>
    public void Dispose()
    {
        _httpClient?.Dispose();
    }
}
