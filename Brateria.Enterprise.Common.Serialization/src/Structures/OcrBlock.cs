using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Common.Structures
{
  [Serializable]
  public class OcrBlock
  {
    private string _text;
    /// <summary>
    /// Unlike OcrLine, the block box is stored rather than derived from Words, so removing words
    /// does not change it.
    /// </summary>
    public OcrBlock()
    {
      this.Words = new List<OcrWord>();
    }

    /// <summary>
    /// Top code of the block [0-1]
    /// </summary>
    public double Top { get; set; }

    /// <summary>
    /// Left coordinate of the block [0-1]
    /// </summary>
    public double Left { get; set; }

    /// <summary>
    /// Width of the block [0-1]
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// Height of the block [0-1]
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Page index of the block
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// Words that are part of this block
    /// </summary>
    public List<OcrWord> Words { get; set; }

    /// <summary>
    /// Full block text
    /// </summary>
    public string Text
    {
      get
      {
        // Same rule as OcrLine.Text: stored text wins, otherwise the words joined by spaces.
        if (string.IsNullOrEmpty(_text))
        {
          return string.Join(" ", this.Words.Select(p => p.Text));
        }

        return _text;
      }
      set
      {
        _text = value;
      }
    }
  }
}
