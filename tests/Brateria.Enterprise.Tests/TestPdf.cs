using System.Text;

namespace Brateria.Enterprise.Tests;

/// <summary>Writes small PDFs with a text layer (Helvetica, one line a page) for the tests.</summary>
internal static class TestPdf
{
    public static string Write(string path, params string[] pageTexts)
    {
        // Objects: 1 catalog, 2 page tree, 3 font, then a content stream and a page for each text.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pageTexts.Select((_, k) => $"{5 + 2 * k} 0 R"))}] /Count {pageTexts.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        for (var k = 0; k < pageTexts.Length; k++)
        {
            var content = $"BT /F1 20 Tf 72 700 Td ({pageTexts[k]}) Tj ET";
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents {4 + 2 * k} 0 R /Resources << /Font << /F1 3 0 R >> >> >>");
        }

        return WriteObjects(path, objects);
    }

    /// <summary>Writes the given objects, numbered from 1 with the first as catalog, with their cross-reference table.</summary>
    public static string WriteObjects(string path, IReadOnlyList<string> objects)
    {
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "brateria-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
