/*
 * Represents one overlay rectangle for an extraction alternative on the shown page. The
 * alternative's line box is stored as fractions of the page, and X, Y, Width and Height convert it
 * to pixels of the loaded image; for example, Left 0.25 on a 1000-pixel-wide image gives X 250.
 * Setters convert back and write into the first word of the line, clamped so that the box stays
 * inside the page. Header and Color supply the label and color code for drawing.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;
using System;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.DocReview.ImageViewerViewModels
{
    public class SelectionZoneD
    {
        public SelectionZoneD()
        {
            Id = Guid.NewGuid();
        }
        /// <summary>
        /// The image size is the pixel size of the loaded page and is the scale for every
        /// coordinate conversion.
        /// </summary>
        public SelectionZoneD(double imgWidth, double imgHeight, IAlternative item, IExtractionResult res)
        {
            ImgWidth = imgWidth;
            ImgHeight = imgHeight;
            CurrentAlternative = item;
            ExtractionResult = res;
            ZoneHeaderType = ZoneHeaderTypes.FieldName;
            // Each zone gets a fresh Id, so rebuilding zones for the same alternative gives new
            // Ids.
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }
        private IAlternative CurrentAlternative { get; set; }
        private IExtractionResult ExtractionResult { get; set; }
        private ZoneHeaderTypes ZoneHeaderType { get; set; }
        private double ImgWidth { get; set; }
        private double ImgHeight { get; set; }

        /// <summary>
        /// Label by header type: the alternative's description, the name of the field the
        /// extraction result belongs to, or empty. Any other enum value throws.
        /// </summary>
        public string Header
        {
            get
            {
                switch (ZoneHeaderType) {
                    case ZoneHeaderTypes.DescriptionValue: return CurrentAlternative.DescriptionValue ?? "";
                    case ZoneHeaderTypes.FieldName: return ExtractionResult.ExtractionField.Name;
                    case ZoneHeaderTypes.NoHeader: return "";
                    default: throw new Exception("Unhandled ZoneHeaderType: " + ZoneHeaderType);
                }
            }
        }
        public virtual double X
        {
            get
            {
                if (CurrentAlternative.Line == null)
                {
                    return 0;
                }
                return (ImgWidth * CurrentAlternative.Line.Left);
            }
            // A negative X pins the box to the left edge, and an X that would push the right edge
            // past the page moves the box to end there. Example: with Line.Width 0.2, X 900 on
            // 1000 pixels gives 0.9 + 0.2 > 1, so Left becomes 0.8. The setters assume a line with
            // at least one word, while the getters return 0 without a line.
            set
            {
                if (value < 0)
                {
                    CurrentAlternative.Line.Words.First().Left = 0;
                }
                else if ((value / ImgWidth + CurrentAlternative.Line.Width) > 1)
                {
                    CurrentAlternative.Line.Words.First().Left = (1 - CurrentAlternative.Line.Width);
                }
                else
                {
                    CurrentAlternative.Line.Words.First().Left = (value / ImgWidth);
                }
            }
        }
        public virtual double Y
        {
            get
            {
                if (CurrentAlternative.Line == null)
                {
                    return 0;
                }
                return (ImgHeight * CurrentAlternative.Line.Top);
            }
            // Same clamping as X, vertically, using Line.Height.
            set
            {
                if (value < 0)
                {
                    CurrentAlternative.Line.Words.First().Top = 0;
                }
                else if ((value / ImgHeight + CurrentAlternative.Line.Height) > 1)
                {
                    CurrentAlternative.Line.Words.First().Top = (1 - CurrentAlternative.Line.Height);
                }
                else
                {
                    CurrentAlternative.Line.Words.First().Top =(value / ImgHeight);
                }
            }
        }
        public double Width
        {
            get
            {
                if (CurrentAlternative.Line == null)
                {
                    return 0;
                }
                return ImgWidth * CurrentAlternative.Line.Width;
            }
            // Width is capped at the space to the right of Left. Example: Left 0.7 and 500 of 1000
            // pixels gives min(0.5, 0.3) = 0.3.
            set
            {
                CurrentAlternative.Line.Words.First().Width = Math.Min(value / ImgWidth, (1 - CurrentAlternative.Line.Left));
            }
        }

        public double Height
        {
            get
            {
                if (CurrentAlternative.Line == null)
                {
                    return 0;
                }
                return ImgHeight * CurrentAlternative.Line.Height;
            }
            // Height is capped at the space below Top, like Width.
            set
            {
                CurrentAlternative.Line.Words[0].Height = Math.Min(value / ImgHeight, (1 - CurrentAlternative.Line.Top));
            }
        }

        private bool _isSelected;
        /// <summary>
        /// IsSelected has only a setter, so the state is read through this method.
        /// </summary>
        public bool GetIsSelected()
        {
            return _isSelected;
        }

        public bool IsSelected
        {
            set
            {
                _isSelected = value;
            }
        }

        public bool IsActive { get; set; }

        /// <summary>
        /// Selection wins over validation state. A selected zone is "green"; otherwise a failed
        /// validation or an invalid zone gives "r", and anything else gives "g".
        /// </summary>
        public string Color
        {
            get
            {
                if (_isSelected)
                {
                    return "green";
                }
                else if(!CurrentAlternative.IsValidationValid || CurrentAlternative.IsValidationZoneInvalid){
                    return "r";
                }
                return "g";
            }
        }
    }
}
