using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Common.Structures
{
  [Serializable]
  public class OcrLine
  {
    private string _text;

    public OcrLine()
    {
      this.Words = new List<OcrWord>();
    }

    /// <summary>
    /// Collapses the line into one word whose box is the line's box and whose text is the words
    /// joined by spaces. Index, confidence, type and orientation come from the first word. Zero or
    /// one word is left unchanged.
    /// </summary>
    public void MergeWords()
    {
      if (Words.Count <= 1)
      {
        return;
      }

      var newText = string.Join(" ", this.Words.Select(p => p.Text));
      // The box must be read before Clear below, because Top, Left, Width and Height are computed
      // from Words.
      var newObj = new OcrWord()
      {
        Text = newText,
        BlockIndex = this.Words[0].BlockIndex,
        Confidence = Words[0].Confidence,
        Height = this.Height,
        Left = this.Left,
        PageIndex = this.PageIndex,
        Top = this.Top,
        Width = this.Width,
        Type = this.Words[0].Type,
        Orientation = this.Words[0].Orientation
      };
      this.Words.Clear();
      this.Words.Add(newObj);
    }

    /// <summary>
    /// Top coordinate of the line
    /// </summary>
    public double Top
    {
      // Line geometry is always derived from the words. Min and Max throw
      // InvalidOperationException on a line with no words.
      get
      {
        return this.Words.Min(p => p.Top);
      }
    }

    /// <summary>
    /// Left coordinate of the line
    /// </summary>
    public double Left
    {
      get
      {
        return this.Words.Min(p => p.Left);
      }
    }

    /// <summary>
    /// Width of the line
    /// </summary>
    public double Width
    {
      get
      {
        // Runs from the leftmost left edge to the furthest right edge. For example, words at left
        // 0.1 width 0.2 and left 0.5 width 0.1 give 0.6 - 0.1 = 0.5.
        return this.Words.Max(p => p.Left + p.Width) - this.Words.Min(p => p.Left);
      }
    }

    /// <summary>
    /// Height of the line
    /// </summary>
    public double Height
    {
      get
      {
        return this.Words.Max(p => p.Top + p.Height) - this.Words.Min(p => p.Top);
      }
    }

    public double Right => Left + Width;

    public double Bottom => Top + Height;

    public double BaseWeight { get; set; }

    /// <summary>
    /// Taken from the first word, and 0 when there are no words. Setting it on an empty line has no
    /// effect.
    /// </summary>
    public int PageIndex
    {
      get
      {
        if (this.Words.Any())
        {
          return this.Words[0].PageIndex;
        }
        return 0;
      }

      set
      {
        this.Words.ForEach(p => p.PageIndex = value);
      }
    }

    /// <summary>
    /// Words that are part of this line
    /// </summary>
    public List<OcrWord> Words { get; set; }

    /// <summary>
    /// Full line text
    /// </summary>
    public string Text
    {
      get
      {
        // Stored text wins. A null or empty value falls back to the words joined by single spaces.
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

    /// <summary>
    /// Checks words in order and returns the first suspicious character, or null.
    /// </summary>
    public OcrChar FirstUnconfidentChar
    {
      get
      {
        foreach (var word in this.Words)
        {
          if (word.FirstUnconfidentChar != null)
          {
            return word.FirstUnconfidentChar;
          }
        }

        return null;
      }
    }

    /// <summary>
    /// Optional visual anchor set by keyword or graphics locators.
    /// Stored as object to avoid pulling CEActStructures dependency into this common-serialization assembly.
    /// </summary>
    public object Anchor { get; set; }
  }
}
