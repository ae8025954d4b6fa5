// Stand-in for Aspose.Words, Aspose.Cells, Aspose.Slides, Aspose.CAD and Aspose.Pdf: a helper they share (linked into each;
// not an Aspose type): file copies, and conversions through LibreOffice in headless mode
// (`soffice --headless --convert-to`), where it is installed; else NotSupportedException naming the conversion.
using System.Diagnostics;

namespace AsposeStandIn
{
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
                var ext = Path.GetExtension(inputFile).ToLowerInvariant();
                if (ext == ".html" || ext == ".htm")
                {
                    // Loads HTML into Writer (not Writer/Web), so that it can be saved as a text document.
                    psi.ArgumentList.Add("--infilter=HTML (StarWriter)");
                }
                psi.ArgumentList.Add("--convert-to");
                psi.ArgumentList.Add(targetExtension.TrimStart('.') switch
                {
                    "docx" => "docx:MS Word 2007 XML",
                    "xlsx" => "xlsx:Calc MS Excel 2007 XML",
                    "pptx" => "pptx:Impress MS PowerPoint 2007 XML",
                    var other => other
                });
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
