/*
 * Builds a StUF "geefZaakdetails" SOAP request for one zaak id, posts it over HTTP (with a client
 * certificate when one is configured) and returns the raw response text. Two public overloads
 * differ only in how placeholder values in the settings are resolved, and in which document state
 * receives the response. Both pass those choices as delegates into one private method. That method
 * builds the envelope, creates the client and request, sends them synchronously, reports progress
 * and stores the result. Optional settings are read by reflection and fall back to built-in
 * defaults. The progress sink, process id and cancellation token come from the constructor and are
 * shared by every call.
 */
using Brateria.Enterprise.Activities.Stuf.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Processing.Contracts;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;

namespace Brateria.Enterprise.Activities.Stuf;

/// <summary>
/// Posts the request and reports through the shared progress sink. The public entry points are the
/// two ExecuteGeefZaakDetails overloads.
/// </summary>
public class StufGeefZaakDetails : IActivity, IDisposable
{
    /// <summary>
    /// Receives the normal, error and certificate diagnostics reported by the methods below.
    /// </summary>
    protected IProgress<ProgressMessage> progress;
    /// <summary>
    /// Attached to every progress message so reports can be matched to their process.
    /// </summary>
    protected int processId;
    /// <summary>
    /// Passed to the HTTP send and to the body read, so cancelling aborts a request that is still
    /// running.
    /// </summary>
    protected CancellationToken ct;

    /// <summary>
    /// Assigned by Execute and by the populator-based overload; nothing in this class reads it
    /// back.
    /// </summary>
    public IFieldPopulator FieldPop { get; set; }

    public StufGeefZaakDetails(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        this.progress = progress;
        this.processId = processId;
        this.ct = ct;
    }

    /// <summary>
    /// Only stores the populator and reports success; no request is built or sent here.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        FieldPop = pop;
        return true;
    }

    /// <summary>
    /// Placeholders are resolved through the populator against this document process. A successful
    /// response is added to the batch fields under the name StufZaakDetails.
    /// </summary>
    public string ExecuteGeefZaakDetails(IDocumentProcess docProcess, StufImportSettings settings, string zaakId, IFieldPopulator pop)
    {
        FieldPop = pop;

        return ExecuteGeefZaakDetails(
            settings,
            zaakId,
            value => pop.ConvertText(value, docProcess),
            soapResult => docProcess.ImportBatchFields.Add(new ImportField("StufZaakDetails", soapResult)));
    }

    /// <summary>
    /// Same flow as the populator overload, but placeholders are resolved by the static resolver
    /// against the process state.
    /// </summary>
    public string ExecuteGeefZaakDetails(DocumentProcessState docProcess, StufImportSettings settings, string zaakId)
    {
        return ExecuteGeefZaakDetails(
            settings,
            zaakId,
            value => DocumentProcessFieldResolver.ConvertText(value, docProcess),
            soapResult => docProcess.ImportBatchFields.Add(new ImportField("StufZaakDetails", soapResult)));
    }

    /// <summary>
    /// Shared core. resolveField turns a configured value into the text placed in the envelope, and
    /// addResult stores the response body, which is also returned.
    /// </summary>
    private string ExecuteGeefZaakDetails(
        StufImportSettings settings,
        string zaakId,
        Func<string, string> resolveField,
        Action<string> addResult)
    {
        // The envelope is built before any certificate is loaded, so a resolver or XML failure
        // surfaces before any network setup.
        string soapMessage = BuildGeefZaakDetails(settings, zaakId, resolveField);

        using (var httpClient = CreateHttpClientWithCertificate(settings))
        using (var request = CreateHttpRequestMessage(settings, soapMessage))
        {
            try
            {
                // Send is synchronous and honours the token; cancellation or a timeout lands in
                // the general catch below and is rethrown.
                using (var response = httpClient.Send(request, ct))
                {
                    // The body is read before the status check so that error responses can be
                    // included in the progress report.
                    string soapResult = response.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult();

                    if (!response.IsSuccessStatusCode)
                    {
                        var httpException = new HttpRequestException($"HTTP error during StUF zaakdetails request: {(int)response.StatusCode} {response.ReasonPhrase}");
                        progress.Report(new ProgressMessage(soapResult, httpException, false, processId));
                        // This exception is thrown inside the try, so the HttpRequestException
                        // catch below reports it again before rethrowing it.
                        throw httpException;
                    }

                    progress.Report(new ProgressMessage(soapResult, processId, ProgressTypes.Normal));

                    // Reached only on a success status, so no result is stored when the call
                    // fails.
                    addResult(soapResult);

                    return soapResult;
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Rethrowing with a bare throw keeps the original stack trace for the caller.
                progress.Report(new ProgressMessage(httpEx.Message, httpEx, false, processId));
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a certificate load error or a cancellation, is
                // reported as an Error message and then rethrown.
                progress.Report(new ProgressMessage(
                    ex.Message + " - " + ex.InnerException,
                    processId,
                    ProgressTypes.Error));
                throw;
            }
        }
    }

    /// <summary>
    /// Without a certificate path the handler keeps default server validation. With a path, the
    /// PKCS#12 file is loaded with its password, attached as the client certificate, and the custom
    /// validation callback is installed.
    /// </summary>
    private HttpClient CreateHttpClientWithCertificate(StufImportSettings settings)
    {
        var handler = new HttpClientHandler();

        try
        {
            if (!string.IsNullOrWhiteSpace(settings.ClientCertificatePath))
            {
                var cert = X509CertificateLoader.LoadPkcs12FromFile(
                    settings.ClientCertificatePath,
                    settings.ClientCertificatePassword,
                    X509KeyStorageFlags.DefaultKeySet);

                handler.ClientCertificates.Add(cert);
                handler.ServerCertificateCustomValidationCallback = OnCertificateValidation;
            }
        }
        catch (Exception exception)
        {
            // The wrapper carries only the path and the original message, not the original
            // exception object.
            throw new Exception("Error loading certificate '" + settings.ClientCertificatePath + "' : " + exception.Message);
        }

        return new HttpClient(handler);
    }

    private HttpRequestMessage CreateHttpRequestMessage(StufImportSettings settings, string soapEnvelope)
    {
        // The envelope is sent as UTF-8 text/xml in the body of a POST to the configured endpoint.
        var request = new HttpRequestMessage(HttpMethod.Post, settings.EndPointUrl)
        {
            Content = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml")
        };

        request.Headers.Accept.ParseAdd("text/xml");

        // The built-in action is used when no matching property exists or when the property's
        // value is null or not a string.
        string soapAction = GetSoapAction(settings) ?? "http://www.egem.nl/StUF/sector/zkn/0310/geefZaakdetails_Lv01";

        // The SOAPAction header value is sent enclosed in double quotes.
        request.Headers.Add("SOAPAction", "\"" + soapAction + "\"");

        return request;
    }

    /// <summary>
    /// Property names are tried in order and the first one found wins. If ZaakDetailsSoapAction
    /// exists but holds null, the result is null even when SoapAction has a value, because later
    /// names are not consulted.
    /// </summary>
    private string? GetSoapAction(StufImportSettings settings)
    {
        var type = settings.GetType();

        var property =
            type.GetProperty("ZaakDetailsSoapAction") ??
            type.GetProperty("SoapAction") ??
            type.GetProperty("GeefZaakDetailsSoapAction");

        if (property == null)
        {
            return null;
        }

        return property.GetValue(settings) as string;
    }

    private string BuildGeefZaakDetails(
        StufImportSettings settings,
        string zaakId,
        Func<string, string> resolveField)
    {
        // Each optional setting comes from a same-named property when present; a missing property
        // or a null value selects the default on the right.
        string zknNamespace = GetStringSetting(settings, "ZknNamespace") ?? "http://www.egem.nl/StUF/sector/zkn/0310";
        string stufNamespace = GetStringSetting(settings, "StufNamespace") ?? "http://www.egem.nl/StUF/StUF0301";
        string requestElement = GetStringSetting(settings, "ZaakDetailsRequestElement") ?? "zakLv01";
        string berichtcode = GetStringSetting(settings, "ZaakDetailsBerichtcode") ?? "Lv01";

        using (var ms = new MemoryStream())
        {
            // Passing false means no byte-order mark is written, so the string decoded below
            // starts directly with the XML declaration.
            var utf8 = new UTF8Encoding(false);

            using (XmlTextWriter writer = new XmlTextWriter(ms, utf8))
            {
                writer.WriteStartDocument();

                // The prefix is part of the literal element name here, which is why the next line
                // declares it explicitly.
                writer.WriteStartElement("soapenv:Envelope");
                writer.WriteAttributeString("xmlns", "soapenv", null, "http://schemas.xmlsoap.org/soap/envelope/");

                // Header: leeg
                writer.WriteStartElement("soapenv", "Header", null);
                writer.WriteEndElement();

                // Body
                writer.WriteStartElement("soapenv", "Body", null);

                // The request element binds the ZKN prefix to the configured namespace; the two
                // declarations below also put both prefixes on this element.
                writer.WriteStartElement("ZKN", requestElement, zknNamespace);

                writer.WriteAttributeString("xmlns", "ZKN", null, zknNamespace);
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);

                // stuurgegevens
                writer.WriteStartElement("ZKN", "stuurgegevens", null);

                writer.WriteStartElement("StUF", "berichtcode", null);
                // Each StUF element that carries a value redeclares the StUF prefix on itself.
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                writer.WriteValue(berichtcode);
                writer.WriteEndElement();

                writer.WriteStartElement("StUF", "zender", null);
                // Raw setting values go through resolveField, so placeholders are filled in for
                // the current document.
                writer.WriteElementString("StUF", "organisatie", null, resolveField(settings.GetFieldValue("Zender.Organisatie")));
                writer.WriteElementString("StUF", "applicatie", null, resolveField(settings.GetFieldValue("Zender.Applicatie")));
                writer.WriteEndElement();

                writer.WriteStartElement("StUF", "ontvanger", null);
                writer.WriteElementString("StUF", "organisatie", null, resolveField(settings.GetFieldValue("Ontvanger.Organisatie")));
                writer.WriteElementString("StUF", "applicatie", null, resolveField(settings.GetFieldValue("Ontvanger.Applicatie")));
                writer.WriteElementString("StUF", "administratie", null, resolveField(settings.GetFieldValue("Ontvanger.Administratie")));
                writer.WriteEndElement();

                // A fresh GUID is used for each request, so no two calls share a reference number.
                writer.WriteElementString("StUF", "referentienummer", null, Guid.NewGuid().ToString());
                // Local time as 17 digits: year (4), month, day, hour, minute, second (2 each) and
                // milliseconds (3).
                writer.WriteElementString("StUF", "tijdstipBericht", null, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                writer.WriteStartElement("StUF", "entiteittype", null);
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                writer.WriteValue("ZAK");
                writer.WriteEndElement();

                writer.WriteEndElement();

                // parameters
                writer.WriteStartElement("ZKN", "parameters", null);

                writer.WriteStartElement("StUF", "sortering", null);
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                // Writes the text 0; each boolean WriteValue below writes the lowercase text
                // false.
                writer.WriteValue(0);
                writer.WriteEndElement();

                writer.WriteStartElement("StUF", "indicatorVervolgvraag", null);
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                writer.WriteValue(false);
                writer.WriteEndElement();

                writer.WriteStartElement("StUF", "indicatorAfnemerIndicatie", null);
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                writer.WriteValue(false);
                writer.WriteEndElement();

                writer.WriteStartElement("StUF", "indicatorAantal", null);
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                writer.WriteValue(false);
                writer.WriteEndElement();

                writer.WriteEndElement();

                // gelijk
                writer.WriteStartElement("ZKN", "gelijk", null);
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                // Marks the equality criterion as applying to entity type ZAK, matched on
                // identificatie.
                writer.WriteAttributeString("StUF", "entiteittype", null, "ZAK");

                writer.WriteElementString("ZKN", "identificatie", null, zaakId);

                writer.WriteEndElement();

                // scope
                writer.WriteStartElement("ZKN", "scope", null);

                writer.WriteStartElement("ZKN", "object", null);
                writer.WriteAttributeString("xmlns", "StUF", null, stufNamespace);
                writer.WriteAttributeString("StUF", "entiteittype", null, "ZAK");
                // A scope of alles asks for every attribute of the ZAK entity.
                writer.WriteAttributeString("StUF", "scope", null, "alles");
                writer.WriteEndElement();

                writer.WriteEndElement();

                // Closes the request element; the next two lines close Body and Envelope.
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // Decoded only after the writer's using block ends, so all buffered output has been
            // flushed into the stream.
            string generatedXml = Encoding.UTF8.GetString(ms.ToArray());

            XmlDocument xDoc = new XmlDocument();
            // Reparsing throws an XmlException if the written markup is not well formed. The text
            // sent is the document's OuterXml, not the raw writer output.
            xDoc.LoadXml(generatedXml);

            return xDoc.OuterXml;
        }
    }

    /// <summary>
    /// Returns the named property's value only when it exists and holds a string; otherwise it
    /// returns null, which lets callers apply their default.
    /// </summary>
    private static string? GetStringSetting(StufImportSettings settings, string propertyName)
    {
        var property = settings.GetType().GetProperty(propertyName);

        if (property == null)
        {
            return null;
        }

        return property.GetValue(settings) as string;
    }

    /// <summary>
    /// Installed only when a client certificate is configured. It returns true only when there are
    /// no policy errors, so any error rejects the connection.
    /// </summary>
    private bool OnCertificateValidation(
        HttpRequestMessage sender,
        X509Certificate2 certificate,
        X509Chain chain,
        System.Net.Security.SslPolicyErrors errors)
    {
        if (errors != System.Net.Security.SslPolicyErrors.None)
        {
            StringBuilder bld = new StringBuilder();

            bld.AppendLine("Server certificate validation failed: ");

            // The server certificate can be null, in which case only the policy errors are
            // reported.
            if (certificate != null)
            {
                bld.AppendLine($"Subject: {certificate.Subject}");
                bld.AppendLine($"Expiration date: {certificate.GetExpirationDateString()}");
                bld.AppendLine($"Issuer: {certificate.Issuer}");
                bld.AppendLine($"Key algorithm: {certificate.GetKeyAlgorithm()}");
                bld.AppendLine($"Certificate hash: {certificate.GetCertHashString()}");
                bld.AppendLine($"Public key: {certificate.GetPublicKeyString()}");
                bld.AppendLine($"Serial number: {certificate.GetSerialNumberString()}");
            }

            bld.AppendLine($"SSL policy errors: {errors}");

            progress.Report(new ProgressMessage(bld.ToString(), processId, ProgressTypes.Error));
        }

        return errors == System.Net.Security.SslPolicyErrors.None;
    }

    public void Dispose()
    {
    }
}
