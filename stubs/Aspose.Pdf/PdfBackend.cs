// Stand-in for Aspose.Pdf: the hand-over to the served packages. PdfPig reads text, words and images,
// PDFtoImage (PDFium) renders pages, and PDFsharp gets a font resolver that maps the font names the
// code uses (Arial, Helvetica, Segoe UI ...) to fonts installed on this machine.
using System.Diagnostics;
using PdfSharp.Fonts;
using SkiaSharp;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace Aspose.Pdf
{
    internal static class PdfBackend
    {
        private static readonly object FontLock = new();

        public static void EnsureFonts()
        {
            lock (FontLock)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new InstalledFontResolver();
                }
            }
        }

        public static PigDocument OpenPig(Document document)
        {
            return PigDocument.Open(document.GetBytes());
        }

        public static string ReadText(Page page)
        {
            using var pig = OpenPig(page.Owner);
            return UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(pig.GetPage(page.Number));
        }

        public static List<XImage> ReadImages(Page page)
        {
            using var pig = OpenPig(page.Owner);
            // PdfPig gives no resource names, so each image is matched to the page's image XObject of
            // the same size and stream length (PDFsharp).
            var named = new List<(string Name, int Width, int Height, int Length)>();
            var xobjects = page.Sharp.Resources.Elements.GetDictionary("/XObject");
            if (xobjects != null)
            {
                foreach (var key in xobjects.Elements.Keys)
                {
                    if (xobjects.Elements.GetDictionary(key) is { } x && x.Elements.GetName("/Subtype") == "/Image")
                    {
                        named.Add((key.TrimStart('/'), x.Elements.GetInteger("/Width"), x.Elements.GetInteger("/Height"), x.Stream?.Length ?? -1));
                    }
                }
            }
            var images = new List<XImage>();
            foreach (var image in pig.GetPage(page.Number).GetImages())
            {
                var match = named.FirstOrDefault(n => n.Width == image.WidthInSamples && n.Height == image.HeightInSamples && (n.Length < 0 || n.Length == image.RawBytes.Length));
                if (match.Name == null)
                {
                    match = named.FirstOrDefault(n => n.Width == image.WidthInSamples && n.Height == image.HeightInSamples);
                }
                if (match.Name != null)
                {
                    named.Remove(match);
                }
                images.Add(new XImage(image, image.IsInlineImage ? "" : match.Name ?? ""));
            }
            return images;
        }

        /// <summary>Renders the page into a bitmap of the given size (or at the given dpi when no size is given).</summary>
        public static SKBitmap Render(Page page, int? width, int? height, int dpi)
        {
            var options = new PDFtoImage.RenderOptions(Dpi: dpi, Width: width, Height: height, WithAnnotations: true, WithFormFill: true,
                WithAspectRatio: width == null || height == null, BackgroundColor: SKColors.White);
            return PDFtoImage.Conversion.ToImage(page.Owner.GetBytes(), page.Index, null, options);
        }

        public static void Encode(SKBitmap bitmap, SKEncodedImageFormat format, int quality, Stream output)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(format, quality);
            data.SaveTo(output);
        }

        private sealed class InstalledFontResolver : IFontResolver
        {
            private static readonly Dictionary<string, string> Files = new(StringComparer.OrdinalIgnoreCase);

            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                var key = $"{familyName}|{bold}|{italic}";
                lock (Files)
                {
                    if (!Files.ContainsKey(key))
                    {
                        Files[key] = FindFile(familyName, bold, italic);
                    }
                }
                return new FontResolverInfo(key);
            }

            public byte[] GetFont(string faceName)
            {
                lock (Files)
                {
                    return File.ReadAllBytes(Files[faceName]);
                }
            }

            private static string FindFile(string familyName, bool bold, bool italic)
            {
                var style = bold && italic ? ":bold:italic" : bold ? ":bold" : italic ? ":italic" : "";
                try
                {
                    var psi = new ProcessStartInfo("fc-match", $"-f %{{file}} \"{familyName}{style}\"")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    };
                    using var process = Process.Start(psi);
                    var file = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    if (File.Exists(file) && (file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)))
                    {
                        return file;
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // No fontconfig: fall back to scanning the font folders.
                }
                var wanted = "DejaVuSans" + (bold && italic ? "-BoldOblique" : bold ? "-Bold" : italic ? "-Oblique" : "") + ".ttf";
                foreach (var dir in new[] { "/usr/share/fonts", "/usr/local/share/fonts" })
                {
                    if (!Directory.Exists(dir))
                    {
                        continue;
                    }
                    var files = Directory.GetFiles(dir, "*.ttf", SearchOption.AllDirectories);
                    var match = files.FirstOrDefault(f => Path.GetFileName(f).Equals(wanted, StringComparison.OrdinalIgnoreCase)) ?? files.FirstOrDefault();
                    if (match != null)
                    {
                        return match;
                    }
                }
                throw new NotSupportedException($"Aspose.Pdf stand-in: no installed font can stand in for '{familyName}'.");
            }
        }
    }
}
