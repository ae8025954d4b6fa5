using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Common.Structures
{
  [Serializable]
  public class OcrWord
  {
    private double _top;
    private double _left;
    private double _width;
    private double _height;
    private double _confidence;

    public int PageIndex { get; set; }

    public int BlockIndex { get; set; }

    /// <summary>
    /// Top code of the word [0-1]
    /// </summary>
    public double Top
    {
      get => _top;

      // Every coordinate is clamped to [0,1] when set, so -0.2 becomes 0 and 1.3 becomes 1. Right
      // and Bottom are sums and can reach 2.
      set => _top = Math.Min(Math.Max(value, 0), 1);
    }

    public double Bottom => Top + Height;

    /// <summary>
    /// Left coordinate of the word [0-1]
    /// </summary>
    public double Left
    {
      get => _left;

      set => _left = Math.Min(Math.Max(value, 0), 1);
    }

    public double Right => Left + Width;

    /// <summary>
    /// Width of the word [0-1]
    /// </summary>
    public double Width
    {
      get => _width;

      set => _width = Math.Min(Math.Max(value, 0), 1);
    }

    /// <summary>
    /// Height of the word [0-1]
    /// </summary>
    public double Height
    {
      get => _height;

      set => _height = Math.Min(Math.Max(value, 0), 1);
    }

    /// <summary>
    /// Text of the word
    /// </summary>
    public string Text { get; set; }
    public int Orientation { get; set; }

    /// <summary>
    /// Overall confidence of the word
    /// </summary>
    public double Confidence
    {
      // When characters exist, their average replaces the stored value. For example, 80, 90 and
      // 100 give 90. The setter only shows through when Chars is null or empty.
      get
      {
        if (Chars != null && Chars.Any())
        {
          return Chars.Average(p => p.Confidence);
        }

        return _confidence;
      }
      set
      {
        _confidence = value;
      }
    }

    public List<OcrChar> Chars { get; set; }

    public string Type { get; set; }

    /// <summary>
    /// First character of the word that not confident enough
    /// </summary>
    public OcrChar FirstUnconfidentChar
    {
      get
      {
        // Chars is not created by a constructor, so it may be null.
        if (this.Chars == null)
        {
          return null;
        }
        return this.Chars.FirstOrDefault(p => p.IsSuspicious);
      }
    }
  }
}
