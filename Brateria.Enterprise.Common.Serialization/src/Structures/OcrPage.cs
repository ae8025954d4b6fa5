/*
 * Holds one page of OCR output as separate lists of lines, blocks and words, plus plain text and a
 * page type. Setting PageIndex pushes the new index down to every line, block and word, so a page
 * is renumbered through this one property. RemoveZones deletes words overlapping given rectangles
 * from all three lists, then drops lines and blocks left empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Common.Structures
{
  [Serializable]
  public class OcrPage
  {
    private int _pageIndex;
    private string _ocr;

    public OcrPage(OcrPageTypes type = OcrPageTypes.None)
    {
      this.OcrPageType = type;
      this.Lines = new List<OcrLine>();
      this.Blocks = new List<OcrBlock>();
      this.Words = new List<OcrWord>();
    }

    public OcrPageTypes OcrPageType { get; set; }

    // Document workarounds:

    public string PlainText { get; set; }

    public int PageIndex
    {
      get => _pageIndex;
      // On a line, this assignment rewrites the PageIndex of each of its words.
      set
      {
        _pageIndex = value;

        foreach (var line in Lines)
        {
          line.PageIndex = value;
        }

        foreach (var block in Blocks)
        {
          block.PageIndex = value;
        }

        foreach (var word in Words)
        {
          word.PageIndex = value;
        }
      }
    }

    /// <summary>
    /// Ignored by Json.NET, so a round trip keeps Lines, Blocks, Words and PlainText but not a
    /// value assigned here.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string Ocr
    {
      get
      {
        if (string.IsNullOrEmpty(_ocr))
        {
          return string.Join(Environment.NewLine, this.Lines.Select(p => p.Text));
        }

        var lineText = string.Join(Environment.NewLine, this.Lines.Select(p => p.Text));
        if (_ocr.Length < 5 && lineText.Length > 5)
        {
          return string.Join(Environment.NewLine, this.Lines.Select(p => p.Text));
        }

        return lineText;
      }

      set
      {
        _ocr = value;
      }
    }

    public List<OcrLine> Lines { get; set; }

    public List<OcrBlock> Blocks { get; set; }

    public List<OcrWord> Words { get; set; }

    /// <summary>
    /// Each zone needs at least one word, since its bounds are Min and Max over its words; zones on
    /// other pages are skipped.
    /// </summary>
    public void RemoveZones(List<OcrLine> zonesToRemove)
    {
      foreach (var zone in zonesToRemove)
      {
        if (zone.PageIndex != PageIndex)
        {
          continue;
        }

        // Overlap is inclusive: a word spanning Left 0.2 to 0.3 is removed by a zone whose Left is
        // 0.3.
        this.Words.RemoveAll(p => 
          p.Left + p.Width >= zone.Left &&
          p.Left <= zone.Right &&
          p.Top + p.Height >= zone.Top &&
          p.Top <= zone.Bottom);

        foreach (var line in this.Lines)
        {
          line.Words.RemoveAll(p =>
            p.Left + p.Width >= zone.Left &&
            p.Left <= zone.Right &&
            p.Top + p.Height >= zone.Top &&
            p.Top <= zone.Bottom);
        }

        foreach (var block in this.Blocks)
        {
          block.Words.RemoveAll(p =>
            p.Left + p.Width >= zone.Left &&
            p.Left <= zone.Right &&
            p.Top + p.Height >= zone.Top &&
            p.Top <= zone.Bottom);
        }
      }

      // Runs after all zones, so lines and blocks emptied by any zone are dropped; an empty
      // OcrLine would throw from its Min-based bounds.
      this.Lines.RemoveAll(p => !p.Words.Any());
      this.Blocks.RemoveAll(p => !p.Words.Any());
    }

    /// <summary>
    /// For example, index 5 with offset 3 becomes 2 for the page and all its children.
    /// </summary>
    public void ResetIndex(int offset)
    {
      PageIndex -= offset;
      foreach (var line in this.Lines)
      {
        line.PageIndex = PageIndex;
      }

      foreach (var block in this.Blocks)
      {
        block.PageIndex = PageIndex;
      }

      foreach (var word in this.Words)
      {
        word.PageIndex = PageIndex;
      }
    }

    public enum OcrPageTypes
    {
      None,
      AbbyyExistingText,
      AbbyyOcr,
      Aspose,
      FoxitExistingText,
      FoxitOcr,
      TextSource
    }
  }
}
