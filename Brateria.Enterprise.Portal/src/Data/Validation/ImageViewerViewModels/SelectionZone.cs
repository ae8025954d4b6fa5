/*
 * Presents one extraction alternative as a rectangle on a page image of the given pixel size,
 * scaling the line's fractional box to pixels on read and back to fractions on write. Setters
 * change only the line's first word and clamp so the box stays within the 0..1 page range. Header
 * and Color give the label and colour the viewer shows.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;

public class SelectionZone
{
    /// <summary>
    /// Only Id is set here; geometry, Header and Color need the alternative that the other
    /// constructor supplies.
    /// </summary>
    public SelectionZone()
    {
        Id = Guid.NewGuid();
    }

    public SelectionZone(double imgWidth, double imgHeight, IAlternative item, IExtractionResult res,ZoneHeaderTypes headerType)
    {
        ImgWidth = imgWidth;
        ImgHeight = imgHeight;
        CurrentAlternative = item;
        ExtractionResult = res;
        ZoneHeaderType = headerType;
        Id = Guid.NewGuid();
    }

    public Guid Id { get; set; }
    private IAlternative CurrentAlternative { get; set; }
    private IExtractionResult ExtractionResult { get; set; }
    private ZoneHeaderTypes ZoneHeaderType { get; set; }
    private double ImgWidth { get; set; }
    private double ImgHeight { get; set; }

    public string Header
    {
        get
        {
            // The FieldName header needs a result with an ExtractionField; an unknown header type
            // throws.
            return ZoneHeaderType switch
            {
                ZoneHeaderTypes.DescriptionValue => CurrentAlternative.DescriptionValue ?? "",
                ZoneHeaderTypes.FieldName => ExtractionResult.ExtractionField.Name,
                ZoneHeaderTypes.NoHeader => "",
                _ => throw new Exception("Unhandled ZoneHeaderType: " + ZoneHeaderType.ToString()),
            };
        }
    }

    private bool _isSelected;

    public virtual double X
    {
        get
        {
            if (CurrentAlternative.Line == null)
                return 0;
            return ImgWidth * CurrentAlternative.Line.Left;
        }
        // Negative values clamp to 0, and a box that would pass the right edge is pinned there.
        // Example: ImgWidth 1000, line width 0.2, value 900 gives 0.9 + 0.2 > 1, so Left becomes
        // 0.8, or 800 px.
        set
        {
            if (value < 0)
            {
                CurrentAlternative.Line.Words.First().Left = 0;
                return;
            }

            if ((value / ImgWidth) + CurrentAlternative.Line.Width > 1)
            {
                CurrentAlternative.Line.Words.First().Left = 1 - CurrentAlternative.Line.Width;
                return;
            }

            CurrentAlternative.Line.Words.First().Left = value / ImgWidth;
        }
    }

    public virtual double Y
    {
        get
        {
            if (CurrentAlternative.Line == null)
                return 0;
            return ImgHeight * CurrentAlternative.Line.Top;
        }
        set
        {
            if (value < 0)
            {
                CurrentAlternative.Line.Words.First().Top = 0;
                return;
            }

            if ((value / ImgHeight) + CurrentAlternative.Line.Height > 1)
            {
                CurrentAlternative.Line.Words.First().Top = 1 - CurrentAlternative.Line.Height;
                return;
            }

            CurrentAlternative.Line.Words.First().Top = value / ImgHeight;
        }
    }

    public double Width
    {
        get
        {
            if (CurrentAlternative.Line == null)
                return 0;
            return ImgWidth * CurrentAlternative.Line.Width;
        }
        set
        {
            // The width is limited to the space left between the line's Left and the right edge;
            // Height does the same against Top.
            CurrentAlternative.Line.Words.First().Width = Math.Min(value / ImgWidth, 1 - CurrentAlternative.Line.Left);
        }

    }

    public double Height
    {
        get
        {
            if (CurrentAlternative.Line == null)
                return 0;
            return ImgHeight * CurrentAlternative.Line.Height;
        }
        set
        {
            CurrentAlternative.Line.Words[0].Height = Math.Min(value / ImgHeight, 1 - CurrentAlternative.Line.Top);
        }
    }

    public bool GetIsSelected() => _isSelected;
    /// <summary>
    /// Write-only; the value is read back through GetIsSelected, and Color uses it.
    /// </summary>
    public bool IsSelected
    {
        set
        {
            _isSelected = value;
        }
    }

    public bool IsActive { get; set; }

    public string Color
    {
        get
        {
            // Selection wins over the validation state, which gives "g" only when validation is
            // valid and the zone is not marked invalid, otherwise "r".
            if (_isSelected)
                return "green";
            if (CurrentAlternative.IsValidationValid && !CurrentAlternative.IsValidationZoneInvalid)
                return "g";
            return "r";
        }
    }
}
