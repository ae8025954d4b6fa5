// Stand-in helper shared by the Aspose.Words, Aspose.Cells and Aspose.Slides stand-ins (linked into each; not an Aspose
// type): document properties of Office Open XML packages through DocumentFormat.OpenXml, and conversions through
// LibreOffice in headless mode (`soffice --headless --convert-to`), where it is installed.
using System.Diagnostics;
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
        internal string Language { get => Core.Language; set => Core.Language = value; }
        internal string ContentStatus { get => Core.ContentStatus; set => Core.ContentStatus = value; }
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

    internal static class OfficeFiles
    {
        /// <summary>Reads a file into a growable stream so that the package can be edited without touching the file.</summary>
        internal static MemoryStream ReadCopy(string fileName)
        {
            var ms = new MemoryStream();
            using (var fs = File.OpenRead(fileName))
            {
                fs.CopyTo(ms);
            }
            ms.Position = 0;
            return ms;
        }

        internal static MemoryStream ReadCopy(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }

        internal static bool IsZip(MemoryStream ms)
        {
            var b = ms.GetBuffer();
            return ms.Length > 4 && b[0] == 0x50 && b[1] == 0x4B;
        }

        internal static string FindSoffice()
        {
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator).Concat(new[] { "/usr/bin", "/usr/lib/libreoffice/program", "/opt/libreoffice/program" }))
            {
                foreach (var name in new[] { "soffice", "libreoffice" })
                {
                    var p = Path.Combine(dir, name);
                    if (File.Exists(p))
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        /// <summary>Converts a file with LibreOffice headless; throws NotSupportedException naming the conversion when LibreOffice is absent.</summary>
        internal static void Convert(string library, string inputFile, string outputFile, string targetExtension)
        {
            var soffice = FindSoffice();
            var what = library + " stand-in: converting '" + Path.GetExtension(inputFile) + "' to '" + targetExtension + "'";
            if (soffice == null)
            {
                throw new NotSupportedException(what + " needs LibreOffice (soffice), which is not installed.");
            }
            var work = Path.Combine(Path.GetTempPath(), "aspose-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var psi = new ProcessStartInfo(soffice)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                psi.ArgumentList.Add("-env:UserInstallation=file://" + Path.Combine(work, "profile"));
                psi.ArgumentList.Add("--headless");
                psi.ArgumentList.Add("--convert-to");
                psi.ArgumentList.Add(targetExtension.TrimStart('.'));
                psi.ArgumentList.Add("--outdir");
                psi.ArgumentList.Add(work);
                psi.ArgumentList.Add(Path.GetFullPath(inputFile));
                using var p = Process.Start(psi);
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(300000))
                {
                    p.Kill(true);
                    throw new TimeoutException(what + " with LibreOffice timed out.");
                }
                var produced = Path.Combine(work, Path.GetFileNameWithoutExtension(inputFile) + "." + targetExtension.TrimStart('.'));
                if (!File.Exists(produced))
                {
                    throw new InvalidOperationException(what + " with LibreOffice failed: " + stderr.Result + stdout.Result);
                }
                File.Copy(produced, outputFile, true);
            }
            finally
            {
                try
                {
                    Directory.Delete(work, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
