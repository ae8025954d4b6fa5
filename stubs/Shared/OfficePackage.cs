// Stand-in for Aspose.Words, Aspose.Cells and Aspose.Slides: a helper the three share (linked into each; not an Aspose
// type): document properties of Office Open XML packages through DocumentFormat.OpenXml.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;

namespace AsposeStandIn
{
    internal sealed class OfficeProperties
    {
        private readonly OpenXmlPackage _package;

        internal OfficeProperties(OpenXmlPackage package)
        {
            _package = package;
        }

        private IPackageProperties Core => _package.PackageProperties;

        internal string Title { get => Core.Title; set => Core.Title = value; }
        internal string Subject { get => Core.Subject; set => Core.Subject = value; }
        internal string Author { get => Core.Creator; set => Core.Creator = value; }
        internal string Keywords { get => Core.Keywords; set => Core.Keywords = value; }
        internal string Comments { get => Core.Description; set => Core.Description = value; }
        internal string Category { get => Core.Category; set => Core.Category = value; }
        internal string LastSavedBy { get => Core.LastModifiedBy; set => Core.LastModifiedBy = value; }
        internal DateTime CreatedTime { get => Core.Created ?? DateTime.MinValue; set => Core.Created = value; }
        internal DateTime LastSavedTime { get => Core.Modified ?? DateTime.MinValue; set => Core.Modified = value; }

        private DocumentFormat.OpenXml.ExtendedProperties.Properties Extended(bool create)
        {
            var part = _package.GetPartsOfType<ExtendedFilePropertiesPart>().FirstOrDefault();
            if (part == null)
            {
                if (!create)
                {
                    return null;
                }
                part = _package switch
                {
                    WordprocessingDocument w => w.AddExtendedFilePropertiesPart(),
                    SpreadsheetDocument s => s.AddExtendedFilePropertiesPart(),
                    PresentationDocument p => p.AddExtendedFilePropertiesPart(),
                    _ => throw new NotSupportedException("extended properties")
                };
                part.Properties = new DocumentFormat.OpenXml.ExtendedProperties.Properties();
            }
            return part.Properties;
        }

        internal string Company
        {
            get => Extended(false)?.Company?.Text;
            set
            {
                var p = Extended(true);
                p.Company ??= new DocumentFormat.OpenXml.ExtendedProperties.Company();
                p.Company.Text = value ?? string.Empty;
            }
        }

        internal string Manager
        {
            get => Extended(false)?.Manager?.Text;
            set
            {
                var p = Extended(true);
                p.Manager ??= new DocumentFormat.OpenXml.ExtendedProperties.Manager();
                p.Manager.Text = value ?? string.Empty;
            }
        }

        internal int Pages => int.TryParse(Extended(false)?.Pages?.Text, out var n) ? n : 0;

        internal string[] TitlesOfParts
        {
            get => Extended(false)?.TitlesOfParts?.Descendants<VTLPSTR>().Select(v => v.Text).ToArray() ?? Array.Empty<string>();
            set
            {
                var p = Extended(false);
                if (p?.TitlesOfParts != null && (value == null || value.Length == 0))
                {
                    p.TitlesOfParts.Remove();
                }
            }
        }

        private Properties Custom(bool create)
        {
            var part = _package.GetPartsOfType<CustomFilePropertiesPart>().FirstOrDefault();
            if (part == null)
            {
                if (!create)
                {
                    return null;
                }
                part = _package switch
                {
                    WordprocessingDocument w => w.AddCustomFilePropertiesPart(),
                    SpreadsheetDocument s => s.AddCustomFilePropertiesPart(),
                    PresentationDocument p => p.AddCustomFilePropertiesPart(),
                    _ => throw new NotSupportedException("custom properties")
                };
                part.Properties = new Properties();
            }
            return part.Properties;
        }

        internal List<KeyValuePair<string, object>> CustomProperties
        {
            get
            {
                var list = new List<KeyValuePair<string, object>>();
                var props = Custom(false);
                if (props == null)
                {
                    return list;
                }
                foreach (var p in props.Elements<CustomDocumentProperty>())
                {
                    list.Add(new KeyValuePair<string, object>(p.Name?.Value, ValueOf(p.FirstChild)));
                }
                return list;
            }
        }

        private static object ValueOf(OpenXmlElement e)
        {
            switch (e)
            {
                case null:
                    return null;
                case VTBool b:
                    return b.Text == "true" || b.Text == "1";
                case VTInt32 i:
                    return int.TryParse(i.Text, out var iv) ? iv : i.Text;
                case VTDouble d:
                    return double.TryParse(d.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dv) ? dv : d.Text;
                case VTFileTime t:
                    return DateTime.TryParse(t.Text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var tv) ? tv : t.Text;
                default:
                    return e.InnerText;
            }
        }

        internal void RemoveCustom(string name)
        {
            var props = Custom(false);
            props?.Elements<CustomDocumentProperty>().Where(p => p.Name?.Value == name).ToList().ForEach(p => p.Remove());
        }

        internal void ClearCustom()
        {
            var props = Custom(false);
            props?.RemoveAllChildren<CustomDocumentProperty>();
        }

        internal void SetCustom(string name, object value)
        {
            RemoveCustom(name);
            var props = Custom(true);
            var pid = props.Elements<CustomDocumentProperty>().Select(p => p.PropertyId?.Value ?? 1).DefaultIfEmpty(1).Max() + 1;
            var prop = new CustomDocumentProperty { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = pid, Name = name };
            prop.AppendChild<OpenXmlElement>(value switch
            {
                bool b => new VTBool(b ? "true" : "false"),
                int i => new VTInt32(i.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                double d => new VTDouble(d.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                DateTime t => new VTFileTime(t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")),
                _ => new VTLPWSTR(value?.ToString() ?? string.Empty)
            });
            props.AppendChild(prop);
        }
    }

    internal static class EmbeddedParts
    {
        /// <summary>File extension of an embedded part: its own, or one taken from its content type.</summary>
        internal static string Extension(OpenXmlPart part, string progId = null)
        {
            var ext = Path.GetExtension(part.Uri.OriginalString);
            if (part is EmbeddedPackagePart && !ext.Equals(".bin", StringComparison.OrdinalIgnoreCase) && ext.Length > 0)
            {
                return ext;
            }
            var type = part.ContentType ?? string.Empty;
            var p = (progId ?? string.Empty).ToLowerInvariant();
            return type.Contains("spreadsheetml") || p.StartsWith("excel.sheet.12") ? ".xlsx"
                : type.Contains("wordprocessingml") || p.StartsWith("word.document.12") ? ".docx"
                : type.Contains("presentationml") || p.StartsWith("powerpoint.show.12") ? ".pptx"
                : type.Contains("pdf") || p.StartsWith("acroexch") ? ".pdf"
                : p.StartsWith("excel.") ? ".xls"
                : p.StartsWith("word.") ? ".doc"
                : p.StartsWith("powerpoint.") ? ".ppt"
                : ext.Length > 0 ? ext : ".bin";
        }
    }
}
