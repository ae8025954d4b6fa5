// Stand-in for a StUF-ZKN 0310 service (an outside server): it answers the SOAP calls 051 Stuf makes
// on any path (POST, text/xml) and keeps what it receives.
// - genereerDocumentIdentificatie_Di02 (no SOAPAction): a new document identification (Du02).
// - voegZaakdocumentToe_Lk01 (edcLk01): the request is written to <StorePath>/<identificatie>.xml and
//   the document content (inhoud, base64) to <StorePath>/<identificatie>/<bestandsnaam>; answer Bv03.
// - geefZaakdocumentLezen_Lv01 (edcLv01): the stored document with that identificatie comes back
//   as edcLa01 with its inhoud, titel and case (isRelevantVoor/gerelateerde ZAK).
// GET /stuf/received lists the stored documents.
using System.Xml;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var storePath = Path.GetFullPath(app.Configuration["Stuf:StorePath"] ?? Path.Combine(AppContext.BaseDirectory, "received"));
Directory.CreateDirectory(storePath);
var counter = 0L;

const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
const string Zkn = "http://www.egem.nl/StUF/sector/zkn/0310";
const string StUF = "http://www.egem.nl/StUF/StUF0301";

XmlNode? ByLocalName(XmlNode node, string localName) => node.SelectSingleNode(".//*[local-name()='" + localName + "']");

string SafeName(string name) => string.Concat(name.Split(Path.GetInvalidFileNameChars()));

IResult Xml(string body, int status = 200) => Results.Text(body, "text/xml; charset=utf-8", statusCode: status);

string Envelope(string body) =>
    $"<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"{Soap}\" xmlns:ZKN=\"{Zkn}\" xmlns:StUF=\"{StUF}\"><soapenv:Body>{body}</soapenv:Body></soapenv:Envelope>";

IResult Fault(string message) =>
    Xml(Envelope($"<soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>{System.Security.SecurityElement.Escape(message)}</faultstring></soapenv:Fault>"), 500);

app.MapGet("/stuf/received", () => Results.Ok(Directory.GetFiles(storePath, "*.xml").Select(Path.GetFileNameWithoutExtension)));

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    var doc = new XmlDocument();
    try
    {
        doc.LoadXml(text);
    }
    catch (XmlException e)
    {
        return Fault("invalid XML: " + e.Message);
    }

    var action = request.Headers["SOAPAction"].ToString().Trim('"');

    if (ByLocalName(doc, "genereerDocumentIdentificatie_Di02") != null)
    {
        // Positional walk of the client: Envelope / Body / Du02 / document / identificatie.
        var id = DateTime.UtcNow.ToString("yyyyMMdd") + Interlocked.Increment(ref counter).ToString("D6");
        return Xml(Envelope($"<ZKN:genereerDocumentIdentificatie_Du02><ZKN:document><ZKN:identificatie>{id}</ZKN:identificatie></ZKN:document></ZKN:genereerDocumentIdentificatie_Du02>"));
    }

    if (action.EndsWith("voegZaakdocumentToe_Lk01") || ByLocalName(doc, "edcLk01") != null)
    {
        var obj = ByLocalName(doc, "object");
        var id = obj == null ? null : obj.SelectSingleNode("*[local-name()='identificatie']")?.InnerText;
        var inhoud = obj == null ? null : ByLocalName(obj, "inhoud");
        if (string.IsNullOrWhiteSpace(id) || inhoud == null)
        {
            return Fault("edcLk01 needs object/identificatie and object/inhoud");
        }
        var fileName = inhoud.Attributes?.Cast<XmlAttribute>().FirstOrDefault(a => a.LocalName == "bestandsnaam")?.Value ?? "document.bin";
        byte[] content;
        try
        {
            content = Convert.FromBase64String(inhoud.InnerText);
        }
        catch (FormatException)
        {
            return Fault("inhoud is not base64");
        }
        var folder = Path.Combine(storePath, SafeName(id));
        Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(Path.Combine(folder, SafeName(fileName)), content);
        await File.WriteAllTextAsync(Path.Combine(storePath, SafeName(id) + ".xml"), text);
        return Xml(Envelope("<StUF:Bv03Bericht><StUF:stuurgegevens><StUF:berichtcode>Bv03</StUF:berichtcode></StUF:stuurgegevens></StUF:Bv03Bericht>"));
    }

    if (action.EndsWith("geefZaakdocumentLezen_Lv01") || ByLocalName(doc, "edcLv01") != null)
    {
        var gelijk = ByLocalName(doc, "gelijk");
        var id = (gelijk != null ? ByLocalName(gelijk, "identificatie") : ByLocalName(doc, "identificatie"))?.InnerText;
        var stored = string.IsNullOrWhiteSpace(id) ? null : Path.Combine(storePath, SafeName(id) + ".xml");
        if (stored == null || !File.Exists(stored))
        {
            return Fault($"document '{id}' not found");
        }
        var upload = new XmlDocument();
        upload.Load(stored);
        var obj = ByLocalName(upload, "object")!;
        // The stored object goes back as the answer, its element names and values as uploaded.
        return Xml(Envelope($"<ZKN:edcLa01><ZKN:stuurgegevens><StUF:berichtcode>La01</StUF:berichtcode><StUF:entiteittype>EDC</StUF:entiteittype></ZKN:stuurgegevens><ZKN:antwoord>{obj.OuterXml}</ZKN:antwoord></ZKN:edcLa01>"));
    }

    return Fault("unsupported StUF message" + (action.Length > 0 ? " (SOAPAction " + action + ")" : ""));
});

app.Run();
