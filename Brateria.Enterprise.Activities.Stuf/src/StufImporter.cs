/*
 * Reads one document from a StUF ZKN 0310 service: it builds an edcLv01 SOAP request for a
 * document id, posts it with an optional client certificate, and turns the reply into a
 * WorkflowDocument. Both public ExecuteStufImport overloads block on the same async routine and
 * differ only in the delegate that resolves the configured sender and receiver values. The base64
 * content in the reply is written to the attachment path with the extension of the returned
 * filename. Selected metadata and the related case identifiers become import fields, and progress
 * and errors go to the IProgress given at construction.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Brateria.Enterprise.Activities.Stuf.Settings;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Processing.Contracts;

namespace Brateria.Enterprise.Activities.Stuf;
public class StufImporter : IActivity, IDisposable
{
    /// <summary>
    /// Joins several case identifiers into one import field value; for example, Z1 and Z2 become
    /// "Z1;Z2".
    /// </summary>
    private const char ZaakIdentificatieSeparator = ';';
    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;
    private readonly HttpClient _httpClient;

    public IFieldPopulator? FieldPop { get; set; }

    /// <summary>
    /// Constructor with HttpClient - preferred for use with IHttpClientFactory
    /// </summary>
    public StufImporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct, 
        HttpClient httpClient)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
        // A null client is rejected here, unlike the other constructor, which creates its own.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Constructor without HttpClient - will create one internally (legacy support)
    /// </summary>
    public StufImporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
        _httpClient = new HttpClient();
    }

    /// <summary>
    /// Does no work of its own: it only stores the populator and reports success.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, Common.Settings.SettingsProfile baseSettings, IFieldPopulator pop)
    {
        FieldPop = pop;
        return true;
    }

    /// <summary>
    /// Executes StUF document import
    /// </summary>
    public WorkflowDocument ExecuteStufImport(IDocumentProcess docProcess, StufImportSettings settings, string docId, string sAttName, IFieldPopulator pop)
    {
        FieldPop = pop;
        // GetAwaiter().GetResult() blocks the caller until the import finishes and rethrows the
        // original exception rather than an AggregateException. Field placeholders are resolved
        // through the populator against this document process.
        return ExecuteStufImportAsync(settings, docId, sAttName, value => pop.ConvertText(value, docProcess)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Executes StUF document import using a DocumentProcessState
    /// </summary>
    public WorkflowDocument ExecuteStufImport(DocumentProcessState docProcess, StufImportSettings settings, string docId, string sAttName)
    {
        // Runs the same import, but values are resolved against the process state, and FieldPop is
        // left unchanged.
        return ExecuteStufImportAsync(settings, docId, sAttName, value => DocumentProcessFieldResolver.ConvertText(value, docProcess)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Executes StUF document import asynchronously
    /// </summary>
    private async Task<WorkflowDocument> ExecuteStufImportAsync(StufImportSettings settings, string docId, string sAttName, Func<string, string> resolveField)
    {
        // The envelope and the certificate client are built before the try block, so their
        // exceptions reach the caller without a progress report.
        var soapEnvelope = BuildZaakDocumentLezen(settings, docId, resolveField);

        var request = CreateHttpRequestMessage(settings.EndPointUrl, settings, soapEnvelope);
        // A new client with its own handler is created for every import and disposed when this
        // method returns.
        using var clientWithCert = CreateHttpClientWithCertificate(settings);

        try
        {
            // Send request asynchronously
            var response = await clientWithCert.SendAsync(request, _ct);
            // A non-success status throws HttpRequestException, which the first catch below
            // handles.
            response.EnsureSuccessStatusCode();

            var responseText = await response.Content.ReadAsStringAsync(_ct);
            // The full raw reply is reported, including the base64 content.
            _progress.Report(new ProgressMessage(responseText, _processId, ProgressTypes.Normal));

            var doc = new XmlDocument();
            doc.LoadXml(responseText);

            // Matching on local-name() ignores namespace prefixes, and the first inhoud element
            // anywhere in the reply is used.
            var contentNode = SelectSingleByLocalName(doc, "inhoud") ?? throw new Exception("Element 'inhoud' niet gevonden in response.");
            var filename = GetAttributeByLocalName(contentNode, "bestandsnaam") ?? throw new Exception("Attribuut 'bestandsnaam' niet gevonden op element 'inhoud'.");
            // A missing contentType attribute yields an empty string, so StufContentType is always
            // added.
            var contentType = GetAttributeByLocalName(contentNode, "contentType") ?? string.Empty;

            // Update attachment name with correct extension
            sAttName = Path.ChangeExtension(sAttName, Path.GetExtension(filename));

            // sAttName already carries the extension of the returned filename (att.tmp with
            // brief.pdf gives att.pdf). The decoded bytes overwrite any file at that path, and
            // invalid base64 throws FormatException, which the general handler catches.
            File.WriteAllBytes(sAttName, Convert.FromBase64String(contentNode.InnerText));

            var media = new List<Medium> { new(sAttName) };
            // The document is named after the server's filename, while its medium points to the
            // local file.
            var wfd = new WorkflowDocument(filename, media[0]);

            wfd.ImportFields.Add(new ImportField("StufContentType", contentType));

            // GetElementsByTagName matches the qualified name, including any prefix, unlike the
            // local-name() lookups. Only non-blank values are added, so any of these fields may be
            // absent.
            AddImportFieldIfPresent(wfd, doc, "StufTitel", "titel");
            AddImportFieldIfPresent(wfd, doc, "StufBeschrijving", "beschrijving");
            AddImportFieldIfPresent(wfd, doc, "StufDctOmschrijving", "dct.omschrijving");
            AddImportFieldIfPresent(wfd, doc, "StufDctCategorie", "dct.categorie");
            AddImportFieldIfPresent(wfd, doc, "StufCreatieDatum", "creatiedatum");
            AddImportFieldIfPresent(wfd, doc, "StufOntvangstDatum", "ontvangstdatum");
            AddImportFieldIfPresent(wfd, doc, "StufVerzendDatum", "verzenddatum");
            AddImportFieldIfPresent(wfd, doc, "StufVertrouwelijkAanduiding", "vertrouwelijkAanduiding");
            AddImportFieldIfPresent(wfd, doc, "StufAuteur", "auteur");
            AddImportFieldIfPresent(wfd, doc, "StufTaal", "taal");
            AddImportFieldIfPresent(wfd, doc, "StufVersie", "versie");
            AddImportFieldIfPresent(wfd, doc, "StufStatus", "status");
            AddImportFieldIfPresent(wfd, doc, "StufFormaat", "formaat");

            var zaakIdentificaties = GetZaakIdentificaties(doc);
            // A reply with no case identifier fails the whole import with an exception.
            if (zaakIdentificaties.Count == 0)
            {
                throw new Exception("Zaakidentificatie niet gevonden in response.");
            }

            wfd.ImportFields.Add(new ImportField("StufZaakIdentificatie", string.Join(ZaakIdentificatieSeparator, zaakIdentificaties)));

            // Media is set to a list holding the same medium that was passed to the constructor.
            wfd.Media = media;

            return wfd;
        }
        catch (HttpRequestException ex)
        {
            // HTTP failures are reported with the exception object and rethrown with the original
            // stack; for them this catch runs instead of the general one below.
            _progress.Report(new ProgressMessage($"HTTP error during StUF import: {ex.Message}", ex, false, _processId));
            throw;
        }
        catch (Exception ex)
        {
            // Every other failure, including cancellation through _ct and XML parse errors, is
            // reported as text and rethrown.
            _progress.Report(new ProgressMessage($"Error during StUF import: {ex.Message} - {ex.InnerException}", _processId, ProgressTypes.Normal));
            throw;
        }
    }

    /// <summary>
    /// Without a certificate path, the handler keeps the default server certificate checks and has
    /// no custom callback.
    /// </summary>
    private HttpClient CreateHttpClientWithCertificate(StufImportSettings settings)
    {
        // Create HttpClientHandler to configure client certificate
        var handler = new HttpClientHandler();
        
        // Check if a client certificate is provided
        if (!string.IsNullOrWhiteSpace(settings.ClientCertificatePath))
        {
            try
            {
                // Loads a PKCS#12 file with its password; a wrong password or a missing file ends
                // up in the catch below.
                var clientCert = X509CertificateLoader.LoadPkcs12FromFile(
                    settings.ClientCertificatePath,
                    settings.ClientCertificatePassword,
                    X509KeyStorageFlags.DefaultKeySet);
                
                // Add the client certificate to the handler
                handler.ClientCertificates.Add(clientCert);
                
                // Report server certificate validation errors
                handler.ServerCertificateCustomValidationCallback = OnCertificateValidation;
            }
            catch (Exception ex)
            {
                // The load error is rethrown as a plain Exception that names the file and includes
                // the original message.
                throw new Exception("Error loading certificate '" + settings.ClientCertificatePath + "' : " + ex.Message);
            }
        }
        
        // Create HttpClient with the configured handler
        return new HttpClient(handler);
    }

    /// <summary>
    /// Creates HTTP request message with StUF-specific headers
    /// </summary>
    private HttpRequestMessage CreateHttpRequestMessage(string url, StufImportSettings settings, string soapEnvelope)
    {
        // SOAP 1.1 needs a POST with a text/xml body and a SOAPAction header. The action is fixed,
        // so every request is sent as geefZaakdocumentLezen_Lv01.
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml")
        };
        
        // Add StUF-specific headers
        request.Headers.Add("SOAPAction", "http://www.egem.nl/StUF/sector/zkn/0310/geefZaakdocumentLezen_Lv01");
        
        return request;
    }

/// <summary>
/// The name is concatenated into the XPath, so it must not contain a single quote; the callers pass
/// constant names.
/// </summary>
private static XmlNode? SelectSingleByLocalName(XmlDocument doc, string localName)
    {
        return doc.SelectSingleNode("//*[local-name()='" + localName + "']");
    }

    /// <summary>
    /// Compares local names ordinally and case-sensitively, ignoring prefixes, and returns the
    /// first match. Returns null when the node has no attributes or none match.
    /// </summary>
    private static string? GetAttributeByLocalName(XmlNode node, string localName)
    {
        if (node.Attributes == null)
        {
            return null;
        }

        foreach (XmlAttribute attr in node.Attributes)
        {
            if (string.Equals(attr.LocalName, localName, StringComparison.Ordinal))
            {
                return attr.Value;
            }
        }

        return null;
    }

    private void AddImportFieldIfPresent(WorkflowDocument wfd, XmlDocument doc, string fieldName, string tagName)
    {
        var nodes = doc.GetElementsByTagName(tagName);
        var value = nodes.Count > 0 ? nodes[0]?.InnerText : null;
        if (!string.IsNullOrWhiteSpace(value))
        {
            wfd.ImportFields.Add(new ImportField(fieldName, value));
        }
    }

    /// <summary>
    /// Tries three queries in order and returns the first that yields any value: identificatie of a
    /// ZAK gerelateerde under isRelevantVoor, then identificatie directly under a zaak element,
    /// then the second identificatie element in the whole reply, trimmed. An empty result means
    /// none were found.
    /// </summary>
    internal static IReadOnlyList<string> GetZaakIdentificaties(XmlDocument doc)
    {
        var nodes = doc.SelectNodes("//*[local-name()='isRelevantVoor']/*[local-name()='gerelateerde' and @*[local-name()='entiteittype']='ZAK']/*[local-name()='identificatie']");
        var values = GetDistinctValues(nodes);
        if (values.Count > 0)
        {
            return values;
        }

        nodes = doc.SelectNodes("//*[local-name()='zaak']/*[local-name()='identificatie']");
        values = GetDistinctValues(nodes);
        if (values.Count > 0)
        {
            return values;
        }

        var fallbackNodes = doc.SelectNodes("//*[local-name()='identificatie']");
        // Index 1 is taken, so at least two identificatie elements are needed; a reply with only
        // one returns nothing here.
        if (fallbackNodes != null && fallbackNodes.Count > 1)
        {
            var fallbackValue = fallbackNodes[1]?.InnerText;
            if (!string.IsNullOrWhiteSpace(fallbackValue))
            {
                return [fallbackValue.Trim()];
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Trims each node's text, skips blanks and drops duplicates case-insensitively, keeping
    /// first-seen order and casing; for example, "Z1", " z1 " and "Z2" give ["Z1", "Z2"]. A null
    /// list gives an empty result.
    /// </summary>
    private static List<string> GetDistinctValues(XmlNodeList? nodes)
    {
        if (nodes == null)
        {
            return [];
        }

        var values = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (XmlNode node in nodes)
        {
            var value = node.InnerText?.Trim();
            if (!string.IsNullOrWhiteSpace(value) && seen.Add(value))
            {
                values.Add(value);
            }
        }

        return values;
    }

    /// <summary>
    /// Writes the request with XmlTextWriter into memory, then parses it and returns the document's
    /// OuterXml as the request body.
    /// </summary>
    private string BuildZaakDocumentLezen(StufImportSettings settings, string documentId, Func<string, string> resolveField)
    {
        using var stream = new MemoryStream();
        // Uses UTF-8 without a byte order mark, so the decoded string starts with the XML
        // declaration and LoadXml accepts it.
        var encoding = new UTF8Encoding(false);
        using var writer = new XmlTextWriter(stream, encoding);

        writer.WriteStartDocument();

        // SOAP 1.1 envelope aanmaken
        writer.WriteStartElement("soapenv:Envelope");
        // The soapenv prefix is part of the literal element name above, so this attribute is what
        // binds it to the SOAP 1.1 envelope namespace.
        writer.WriteAttributeString("xmlns", "soapenv", null, "http://schemas.xmlsoap.org/soap/envelope/");

        // SOAP lege header aanmaken
        writer.WriteStartElement("soapenv", "Header", null);
        writer.WriteEndElement();

        // SOAP Body aanmaken
        writer.WriteStartElement("soapenv", "Body", null);

        // Hoofdelement aanmaken in de body voor deze bericht
        writer.WriteStartElement("ZKN", "edcLv01", "http://www.egem.nl/StUF/sector/zkn/0310");

        // Declares the ZKN and StUF prefixes on the message element so that the nested elements
        // resolve against them.
        writer.WriteAttributeString("xmlns", "ZKN", null, "http://www.egem.nl/StUF/sector/zkn/0310");
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");

        // StUF envelope aanmaken
        writer.WriteStartElement("ZKN", "stuurgegevens", null);

        // stuurgegevens carries the message code Lv01, the sender, the receiver, a reference, the
        // time and the entity type EDC.
        writer.WriteStartElement("StUF", "berichtcode", null);
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
        writer.WriteValue("Lv01");
        writer.WriteEndElement();

        writer.WriteStartElement("StUF", "zender", null);
        // Each configured value passes through the caller's resolver before it is written.
        writer.WriteElementString("StUF", "organisatie", null, resolveField(settings.GetFieldValue("Zender.Organisatie")));
        writer.WriteElementString("StUF", "applicatie", null, resolveField(settings.GetFieldValue("Zender.Applicatie")));
        writer.WriteEndElement();

        writer.WriteStartElement("StUF", "ontvanger", null);
        writer.WriteElementString("StUF", "organisatie", null, resolveField(settings.GetFieldValue("Ontvanger.Organisatie")));
        writer.WriteElementString("StUF", "applicatie", null, resolveField(settings.GetFieldValue("Ontvanger.Applicatie")));
        writer.WriteElementString("StUF", "administratie", null, resolveField(settings.GetFieldValue("Ontvanger.Administratie")));
        writer.WriteEndElement();

        // A new GUID gives each request its own reference number.
        writer.WriteElementString("StUF", "referentienummer", null, Guid.NewGuid().ToString());

        // Local time to the millisecond, as 17 digits from year down to milliseconds.
        writer.WriteElementString("StUF", "tijdstipBericht", null, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

        writer.WriteStartElement("StUF", "entiteittype", null);
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
        writer.WriteValue("EDC");
        writer.WriteEndElement();

        writer.WriteEndElement();

        //
        // Bericht inhoud aanmaken
        //
        writer.WriteStartElement("ZKN", "parameters", null);
        // WriteValue writes 0 as "0" and false as the XML boolean "false".
        writer.WriteStartElement("StUF", "sortering", null);
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
        writer.WriteValue(0);
        writer.WriteEndElement();
        writer.WriteStartElement("StUF", "indicatorVervolgvraag", null);
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
        writer.WriteValue(false);
        writer.WriteEndElement();
        writer.WriteStartElement("StUF", "indicatorAfnemerIndicatie", null);
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
        writer.WriteValue(false);
        writer.WriteEndElement();
        writer.WriteStartElement("StUF", "indicatorAantal", null);
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
        writer.WriteValue(false);
        writer.WriteEndElement();
        writer.WriteEndElement();

        // gelijk selects the document whose identificatie equals documentId, and the scope below
        // asks for all of its attributes (alles).
        writer.WriteStartElement("ZKN", "gelijk", null);
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
        writer.WriteAttributeString("StUF", "entiteittype", null, "EDC");
        writer.WriteElementString("ZKN", "identificatie", null, documentId);
        writer.WriteEndElement();

        writer.WriteStartElement("ZKN", "scope", null);
        writer.WriteStartElement("ZKN", "object", null);
        writer.WriteAttributeString("xmlns", "StUF", null, "http://www.egem.nl/StUF/StUF0301");
        writer.WriteAttributeString("StUF", "entiteittype", null, "EDC");
        writer.WriteAttributeString("StUF", "scope", null, "alles");
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteEndElement(); // Bericht

        writer.WriteEndElement(); // Envelope Body
        writer.WriteEndElement(); // Envelope
        writer.WriteEndDocument();
        writer.Flush();

        // The bytes are read only after the writer has flushed; reading before Flush could miss
        // buffered output.
        var xml = Encoding.UTF8.GetString(stream.ToArray());

        // Laad de XML in een XmlDocument
        var doc = new XmlDocument();
        // Reparsing also checks that the XML is well-formed before it is sent.
        doc.LoadXml(xml);

        return doc.OuterXml;
    }

    /// <summary>
    /// Installed only when a client certificate is loaded. On any policy error it reports the
    /// certificate's details and refuses the connection; with no errors it accepts.
    /// </summary>
    private bool OnCertificateValidation(HttpRequestMessage sender, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors != SslPolicyErrors.None)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Server certificate validation failed: ");
            
            if (certificate != null)
            {
                sb.AppendLine($"Subject: {certificate.Subject}");
                sb.AppendLine($"Expiration date: {certificate.GetExpirationDateString()}");
                sb.AppendLine($"Issuer: {certificate.Issuer}");
                sb.AppendLine($"Key algorithm: {certificate.GetKeyAlgorithm()}");
                sb.AppendLine($"Certificate hash: {certificate.GetCertHashString()}");
                sb.AppendLine($"Public key: {certificate.GetPublicKeyString()}");
                sb.AppendLine($"Serial number: {certificate.GetSerialNumberString()}");
            }
            
            sb.AppendLine($"SSL policy errors: {errors}");
            _progress.Report(new ProgressMessage(sb.ToString(), _processId, ProgressTypes.Normal));
        }
        
        // Accept the server certificate only when there are no validation errors
        return errors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Releases the resources used by the StufImporter.
    /// </summary>
    public void Dispose()
    {
        // Disposes the stored client, whether injected or created internally; the per-call clients
        // are disposed in ExecuteStufImportAsync.
        _httpClient?.Dispose();
    }
}
