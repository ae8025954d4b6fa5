using System;

namespace Brateria.Enterprise.Common.Structures
{
  /// <summary>
  /// Coordinates here are not clamped as OcrWord's are. Confidence is an integer on the stated
  /// 0-100 scale, and OcrWord averages it into a double.
  /// </summary>
  [Serializable]
  public class OcrChar
  {
    public int PageIndex { get; set; }

    public int BlockIndex { get; set; }

    /// <summary>
    /// Top coordinate of the character
    /// </summary>
    public double Top { get; set; }

    /// <summary>
    /// Left coordinate of the character
    /// </summary>
    public double Left { get; set; }

    /// <summary>
    /// Width of the character
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// Height of the character
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Right coordinate of the character
    /// </summary>
    public double Right => Left + Width;

    /// <summary>
    /// Bottom coordinate of the character
    /// </summary>
    public double Bottom => Top + Height;

    public string Text { get; set; }

    /// <summary>
    /// Confidence [0-100]
    /// </summary>
    public int Confidence { get; set; }

    /// <summary>
    /// True if some alternative or ambiguities are specified for this character
    /// </summary>
    public bool IsSuspicious { get; set; }

    public int CharIndex { get; set; }
  }
}
