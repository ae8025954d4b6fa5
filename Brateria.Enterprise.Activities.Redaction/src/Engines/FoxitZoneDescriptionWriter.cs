/*
 * Opens the PDF with the Foxit SDK once the engine is set up through FoxitInitializer. It groups
 * zones by page and, for each zone, converts its position to PDF coordinates and adds a Helvetica
 * text object holding the zone line's text on top of the page content. The result is saved to a
 * hidden temporary file beside the original and then copied over it. The temporary file is deleted
 * in finally, even when loading or saving fails.
 */
using foxit.common;
using foxit.common.fxcrt;
using foxit.pdf;
using foxit.pdf.graphics;
using Path = System.IO.Path;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Activities.ZoneRemoval.Common;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Redaction.Engines;

/// <summary>
/// Writes the description value of each redacted zone (carried in the zone line's Text) into the
/// zone on its page of an exported PDF, replacing the file.
/// </summary>
internal sealed class FoxitZoneDescriptionWriter
{
    private readonly RedactionSettings _settings;

    public FoxitZoneDescriptionWriter(RedactionSettings settings)
    {
        _settings = settings;
    }

    public void Write(string fileName, List<RemovalZone> zones)
    {
        // A null or empty list returns before the engine starts, and the file is left untouched.
        if (zones == null || zones.Count == 0)
        {
            return;
        }

        FoxitInitializer.InitializeEngine();
        // The temporary file sits in the same folder, or in the current folder when
        // GetDirectoryName gives null. The Guid keeps concurrent writers apart.
        var tempOutput = Path.Combine(Path.GetDirectoryName(fileName) ?? ".", $".brateria_redaction_descriptions_{Guid.NewGuid():N}.pdf");
        try
        {
            using (var doc = new PDFDoc(fileName))
            {
                var loadResult = doc.Load(null);
                if (loadResult != ErrorCode.e_ErrSuccess)
                    throw new Exception($"The {nameof(PDFDoc)} [{fileName}] Error: {loadResult}");

                // Zones without a Line are skipped. Grouping means each page is opened, parsed and
                // regenerated once, however many zones it has.
                foreach (var pageZones in zones.Where(p => p.Line != null).GroupBy(p => p.Line.PageIndex))
                {
                    using var page = doc.GetPage(pageZones.Key);
                    page.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null, false);
                    var pageWidth = page.GetWidth();
                    var pageHeight = page.GetHeight();

                    foreach (var zone in pageZones)
                    {
                        // Zone lines are fractions (0..1) or percentages (0..100) of the page,
                        // measured from the top left; PDF space starts bottom left.
                        var line = zone.Line;
                        // If all four values are at most 1 they are read as fractions, otherwise
                        // as percentages. Left 0.25 stays 0.25 of the width; Left 25 becomes
                        // 25/100. A percentage zone with every value at most 1 is read as
                        // fractions.
                        var scale = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1 ? 1f : 100f;
                        var left = (float)(line.Left / scale * pageWidth);
                        // Y is flipped: on a page 792 high, Top 0.1 gives 792 - 79.2 = 712.8.
                        var top = (float)(pageHeight - line.Top / scale * pageHeight);
                        var height = (float)(line.Height / scale * pageHeight);

                        using var textObject = TextObject.Create();
                        using var ts = new TextState();
                        // The font size is the zone height minus 2, clamped to 4..10: a height of
                        // 39.6 gives 10, and a height of 5 gives 3, raised to 4.
                        ts.font_size = Math.Max(Math.Min(height - 2, 10f), 4f);
                        ts.font = new Font(Font.StandardID.e_StdIDHelvetica);
                        ts.textmode = TextState.Mode.e_ModeFill;
                        textObject.SetTextState(page, ts);
                        textObject.SetText(line.Text);
                        // Translation only: the baseline goes 1 point right of the zone's left
                        // edge and font size plus 1 below its top, so the text starts inside the
                        // zone.
                        textObject.Transform(new Matrix2D(1, 0, 0, 1, left + 1, top - ts.font_size - 1));
                        // Inserting after the last object draws the text above the existing page
                        // content.
                        page.InsertGraphicsObject(page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_TypeAll), textObject);
                    }

                    page.GenerateContent();
                }

                doc.SaveAs(tempOutput, (int)PDFDoc.SaveFlags.e_SaveFlagNoOriginal);
            }

            // The copy runs after the document is disposed, so the original is no longer held open
            // while it is overwritten.
            File.Copy(tempOutput, fileName, true);
        }
        finally
        {
            if (File.Exists(tempOutput))
                File.Delete(tempOutput);
        }
    }
}
