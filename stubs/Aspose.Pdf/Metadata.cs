// Stand-in for Aspose.Pdf: Metadata (XMP) and XmpValue. The XMP packet of the catalog is read and written
// with System.Xml over PDFsharp's document objects; values are kept flat ("prefix:name" -> text).
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;

namespace Aspose.Pdf
{
    public sealed class XmpValue
    {
        private readonly string _value;

        public XmpValue(string value)
        {
            _value = value;
        }

        /// <summary>
        /// IsString is fixed at true in this stub, unlike Aspose's XmpValue, which tells a string
        /// apart from other kinds of value such as an array.
        /// </summary>
        public bool IsString => true;

        public string ToStringValue() => _value;

        public override string ToString() => _value;

        /// <summary>The value read as an XMP date (ISO 8601).</summary>
        public DateTime ToDateTime() => DateTime.Parse(_value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

        public static implicit operator XmpValue(string value) => value == null ? null : new XmpValue(value);

        public static implicit operator XmpValue(DateTime value) => new(value.ToString("yyyy-MM-ddTHH:mm:ssK"));
    }

    public sealed class Metadata : IEnumerable<KeyValuePair<string, XmpValue>>
    {
        private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        private static readonly XNamespace X = "adobe:ns:meta/";

        private readonly Document _owner;
        private readonly Dictionary<string, string> _namespaces = new()
        {
            ["dc"] = "http://purl.org/dc/elements/1.1/",
            ["xmp"] = "http://ns.adobe.com/xap/1.0/",
            ["pdf"] = "http://ns.adobe.com/pdf/1.3/",
            ["xmpMM"] = "http://ns.adobe.com/xap/1.0/mm/",
            ["pdfaid"] = "http://www.aiim.org/pdfa/ns/id/",
            ["pdfuaid"] = "http://www.aiim.org/pdfua/ns/id/",
            ["photoshop"] = "http://ns.adobe.com/photoshop/1.0/"
        };
        private Dictionary<string, string> _values;

        internal Metadata(Document owner)
        {
            _owner = owner;
        }

        private Dictionary<string, string> Values => _values ??= Read();

        public ICollection<string> Keys => Values.Keys.ToList();

        public XmpValue this[string key]
        {
            get => Values.TryGetValue(key, out var v) ? new XmpValue(v) : null;
            set
            {
                var prefix = key.Contains(':') ? key.Substring(0, key.IndexOf(':')) : "";
                if (!_namespaces.ContainsKey(prefix))
                {
                    throw new ArgumentException($"The namespace prefix '{prefix}' is not registered.");
                }
                if (value == null)
                {
                    Values.Remove(key);
                }
                else
                {
                    Values[key] = value.ToString();
                }
                Write();
            }
        }

        public bool ContainsKey(string key) => Values.ContainsKey(key);

        public IEnumerator<KeyValuePair<string, XmpValue>> GetEnumerator() =>
            Values.Select(p => new KeyValuePair<string, XmpValue>(p.Key, new XmpValue(p.Value))).ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void RegisterNamespaceUri(string prefix, string namespaceUri)
        {
            _namespaces[prefix] = namespaceUri;
        }

        public bool Remove(string key)
        {
            var removed = Values.Remove(key);
            Write();
            return removed;
        }

        public void Clear()
        {
            Values.Clear();
            Write();
        }

        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            var bytes = _owner.XmpPacket;
            if (bytes == null)
            {
                return values;
            }
            XDocument xml;
            try
            {
                xml = XDocument.Parse(Encoding.UTF8.GetString(bytes).Trim('\0', '\uFEFF', ' ', '\r', '\n'));
            }
            catch (System.Xml.XmlException)
            {
                return values;
            }
            foreach (var description in xml.Descendants(Rdf + "Description"))
            {
                foreach (var attribute in description.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != Rdf))
                {
                    var prefix = Remember(description, attribute.Name.Namespace);
                    values[prefix + ":" + attribute.Name.LocalName] = attribute.Value;
                }
                foreach (var element in description.Elements())
                {
                    var prefix = Remember(element, element.Name.Namespace);
                    var items = element.Descendants(Rdf + "li").Select(li => li.Value).ToList();
                    // The items of an rdf:Bag, Seq or Alt are joined into one string here, so a
                    // dc:creator sequence of two names comes back as "A, B". A list never comes
                    // back as an array value, which Aspose's XmpValue can hold.
                    values[prefix + ":" + element.Name.LocalName] = items.Count > 0 ? string.Join(", ", items) : element.Value;
                }
            }
            return values;
        }

        private string Remember(XElement element, XNamespace ns)
        {
            var prefix = element.GetPrefixOfNamespace(ns) ?? _namespaces.FirstOrDefault(p => p.Value == ns.NamespaceName).Key ?? "ns";
            _namespaces.TryAdd(prefix, ns.NamespaceName);
            return prefix;
        }

        private void Write()
        {
            var description = new XElement(Rdf + "Description", new XAttribute(Rdf + "about", ""));
            foreach (var prefix in Values.Keys.Select(k => k.Split(':')[0]).Distinct())
            {
                if (_namespaces.TryGetValue(prefix, out var uri))
                {
                    description.Add(new XAttribute(XNamespace.Xmlns + prefix, uri));
                }
            }
            foreach (var (key, value) in Values)
            {
                var parts = key.Split(':', 2);
                if (parts.Length < 2 || !_namespaces.TryGetValue(parts[0], out var uri))
                {
                    continue;
                }
                var name = XName.Get(parts[1], uri);
                XElement element = key switch
                {
                    "dc:title" or "dc:description" or "dc:rights" => new XElement(name, new XElement(Rdf + "Alt",
                        new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), value))),
                    "dc:creator" => new XElement(name, new XElement(Rdf + "Seq", new XElement(Rdf + "li", value))),
                    "dc:subject" or "dc:language" => new XElement(name, new XElement(Rdf + "Bag", new XElement(Rdf + "li", value))),
                    _ => new XElement(name, value)
                };
                description.Add(element);
            }
            var xmp = new XElement(X + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
                new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), description));
            var packet = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" + xmp + "\n<?xpacket end=\"w\"?>";

            _owner.XmpPacket = Encoding.UTF8.GetBytes(packet);
            _owner.Changed();
        }
    }
}
