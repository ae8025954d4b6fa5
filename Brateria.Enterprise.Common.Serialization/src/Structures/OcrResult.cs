/*
 * Holds a document's OCR pages and renumbers them by their PageIndex values; only ClearPage
 * addresses a page by list position instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Common.Structures
{
  [Serializable]
  public class OcrResult
  {
    public OcrResult()
    {
      this.Pages = new List<OcrPage>();
    }

    public RecogResultTypes ResultType { get; set; }
    public Guid ProfileId { get; set; }
    public string MediaFileName { get; set; }
    public List<OcrPage> Pages { get; set; }

    /// <summary>
    /// Builds a new list on each read, so adding or removing through it leaves the pages unchanged,
    /// while the line objects are shared.
    /// </summary>
    public List<OcrLine> Lines
    {
      get
      {
        var result = new List<OcrLine>();
        foreach (var page in this.Pages)
        {
          result.AddRange(page.Lines);
        }

        return result;
      }
    }

    /// <summary>
    /// Only shifts indices and adds no page: indices 0, 1, 2 with pageIndex 1 become 0, 2, 3.
    /// </summary>
    public void InsertPage(int pageIndex)
    {
      foreach (var page in this.Pages.Where(p => p.PageIndex >= pageIndex))
      {
        page.PageIndex += 1;
      }
    }

    public void ClearPage(int pageIndex)
    {
      this.Pages[pageIndex].Blocks = new List<OcrBlock>();
      this.Pages[pageIndex].Lines = new List<OcrLine>();
      this.Pages[pageIndex].Words = new List<OcrWord>();
    }

    /// <summary>
    /// For example, indices 0, 1, 2 with pageIndex 1 become 0, 1.
    /// </summary>
    public void DeletePage(int pageIndex)
    {
      this.Pages.RemoveAll(p => p.PageIndex == pageIndex);

      foreach (var page in this.Pages.Where(p => p.PageIndex > pageIndex))
      {
        page.PageIndex -= 1;
      }
    }

    /// <summary>
    /// Only applicable for PDF at the moment
    /// </summary>
    /// <param name="offset"></param>
    public void UpdatePageIndices(int offset)
    {
      foreach (var page in this.Pages)
      {
        page.PageIndex += offset;
      }
    }
  }
}
