/*
 * Wraps one IAlternative as a bindable zone drawn over an image. The alternative's line position
 * and size are scaled by ImgWidth and ImgHeight into rounded pixel values. Edits made through the
 * Region properties are written back to the line's first word. Fill and border colors are chosen
 * by selection first, then validation, then confidence band. Font sizes, margins and corner radii
 * come from the pixel height: fixed values above 12 and proportional ones below. Setters and
 * RefreshZone raise the change notifications that bindings rely on.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Designer.Styles;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;
using Binding = System.Windows.Data.Binding;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// ViewModel class that holds information about a selection zone
    /// </summary>
    public class SelectionZone : ViewModelBase, IAdornerControl
    {
        public SelectionZone()
        {
        }

        /// <summary>
        /// Only this constructor sets the image size. With the parameterless one,
        /// CurrentAlternative stays null, and the pixel, color, confidence and region properties
        /// all dereference it, so it must be assigned before any of them is read.
        /// </summary>
        public SelectionZone(double imgWidth, double imgHeight, IAlternative item)
        {
            ImgWidth = imgWidth;
            ImgHeight = imgHeight;
            CurrentAlternative = item;
        }

        public Border Rect { get; set; }

        /// <summary>
        ///     Gets or sets value for X coordinate
        /// </summary>
        internal double OriginalLeft { get; set; } = 0.0;

        /// <summary>
        ///     Gets or sets value for Y coordinate
        /// </summary>
        internal double OriginalTop { get; set; } = 0.0;

        public IAlternative CurrentAlternative { get; set; }

        public double ImgWidth { get; set; }
        public double ImgHeight { get; set; }

        /// <summary>
        /// Above 12 pixels of height this is a fixed 6. Below that it is half the height, rounded
        /// to even at midpoints, so Height 9 gives 4.5 and then 4.
        /// </summary>
        public double FontSizeDescription
        {
            get
            {
                if (this.Height > 12)
                {
                    return 6;
                }
                
                return (int)Math.Round(this.Height / 2, 0);
            }
        }
        /// <summary>
        /// Above 12 pixels, the first two of the four space-separated values are a quarter of the
        /// height, so Height 20 gives "5 5 0 0". Smaller zones get all zeros.
        /// </summary>
        public string FontSizeDescriptionMargin
        {
            get
            {
                if (this.Height > 12)
                {
                    var vertMargin = (int)Math.Round(this.Height / 4, 0);
                    return vertMargin + " " + vertMargin + " 0 0";
                }

                return "0 0 0 0";
            }
        }

        public int FontSizeTitle
        {
            get
            {
                if (this.Height > 12)
                {
                    return 5;
                }

                return (int)Math.Round(this.Height / 2, 0);
            }
        }
        /// <summary>
        /// This is the title size plus 2, or plus 1 when the title size is 2 or less: 5 gives 7 and
        /// 2 gives 3.
        /// </summary>
        public int FontSizeHeight
        {
            get
            {
                return  FontSizeTitle + (FontSizeTitle > 2 ? 2 : 1);
            }
        }

        /// <summary>
        /// The top value is the negative of the title size plus 2, so a title size of 5 gives "0 -7
        /// 0 0".
        /// </summary>
        public string GridMargin
        {
            get
            {
                return "0 -" + (this.FontSizeTitle + 2) + " 0 0" ;
            }
        }
        public string LineMargin
        {
            get
            {
                if (this.Height > 6)
                {
                    return "0 -1 0 0";
                }
                return "0 0 0 0";
            }
        }

        /// <summary>
        /// Height 10 gives 2.5, which rounds to even as 2.
        /// </summary>
        public int LineHeight
        {
            get
            {
                if (this.Height > 12)
                {
                    return 3;
                }

                return (int)Math.Round(this.Height / 4, 0);
            }
        }

        /// <summary>
        /// Below the threshold each radius is a sixth of the height. Height 9 gives 1.5, rounded to
        /// 2, which is the same "0 2 2 2" as the large case, while Height 6 gives "0 1 1 1".
        /// </summary>
        public string CornerRadius
        {
            get
            {
                if (this.Height > 12)
                {
                    return "0 2 2 2";
                }

                var corner = (int)Math.Round(this.Height / 6, 0);

                return "0 " + corner + " " + corner + " " + corner ;
            }
        }

        /// <summary>
        /// Uses the same sixth-of-height rule as the corner radii, fixed at 2 above 12 pixels.
        /// </summary>
        public int HeaderBorderthickness
        {
            get
            {
                if (this.Height > 12)
                {
                    return 2;
                }

                return (int)Math.Round(this.Height / 6, 0);
            }
        }

        public string HeaderBorderCornerRadius
        {
            get
            {
                if (this.Height > 12)
                {
                    return "2 2 0 0";
                }

                var corner = (int)Math.Round(this.Height / 6, 0);

                return corner + " " + corner + " 0 0";
            }
        }
        /// <summary>
        /// Only zones of 3 pixels or less keep a zero left margin.
        /// </summary>
        public string HeaderTextBoxMargin
        {
            get
            {
                if (this.Height > 3)
                {
                    return "-1 -1 -1 -1";
                }

                return "0 -1 -1 -1";
            }
        }


        /// <summary>
        /// The pixel left edge is the line's Left scaled by ImgWidth and rounded, or 0 when the
        /// alternative has no line. With ImgWidth 800 and Left 0.25 this gives 200. The setter
        /// discards values, so the position always comes from the line.
        /// </summary>
        public virtual double X
        {
            get
            {
                return Math.Round(CurrentAlternative.Line != null ? ImgWidth * CurrentAlternative.Line.Left : 0);
            }
            set { }
        }

        /// <summary>
        ///     Gets value for Y coordinate
        /// </summary>
        public virtual double Y
        {
            get
            {
                return Math.Round(CurrentAlternative.Line != null ? ImgHeight * CurrentAlternative.Line.Top : 0);
            }
            set { }
        }

        /// <summary>
        ///     Gets value for Width
        /// </summary>
        public double Width
        {
            get
            {
                return Math.Round(CurrentAlternative.Line != null ? ImgWidth * CurrentAlternative.Line.Width : 0);
            }
            set { }
        }

        /// <summary>
        ///     Gets value for Height
        /// </summary>
        public double Height
        {
            // Every size-dependent styling value above reads this rounded height, which is
            // recomputed from the line on each access.
            get
            {
                return Math.Round(CurrentAlternative.Line != null ? ImgHeight * CurrentAlternative.Line.Height : 0);
            }
            set { }
        }

        /// <summary>
        ///     Gets value for confidence level
        /// </summary>
        public double Confidence
        {
            // Passes straight through to the alternative. Setting it raises no change notification
            // here.
            get => CurrentAlternative.Confidence;
            set => CurrentAlternative.Confidence = value;
        }

        /// <summary>
        /// Selection or activity wins over everything. Next, a validation that is explicitly false
        /// or a zone that is explicitly invalid gives red. Otherwise confidence picks the color: 80
        /// and above grey, 50 up to 80 blue, below 50 orange. A new brush is created on every read.
        /// </summary>
        public System.Windows.Media.SolidColorBrush Color
        {
            get
            {
                if (IsSelected || IsActive)
                {
                    return new System.Windows.Media.SolidColorBrush(Palette.Instance.GreenLightTransparent);
                }
                else
                {
                    if(CurrentAlternative.IsValidationValid == false || CurrentAlternative.IsValidationZoneInvalid == true)
                    {
                        return new System.Windows.Media.SolidColorBrush(Palette.Instance.RedLightTransparent);
                    }
                    else
                    {
                        if (CurrentAlternative.Confidence >= 80)
                        {
                            return new System.Windows.Media.SolidColorBrush(Palette.Instance.GreyLightTransparent);
                        }
                        
                        if (CurrentAlternative.Confidence < 80 && CurrentAlternative.Confidence >= 50)
                        {
                            return new System.Windows.Media.SolidColorBrush(Palette.Instance.BlueLightTransparent);
                        }
                        
                        if(CurrentAlternative.Confidence < 50)
                        {
                            return new System.Windows.Media.SolidColorBrush(Palette.Instance.OrangeLightTransparent);
                        }
                    }
                }

                // Reached only when none of the three confidence comparisons holds.
                return new System.Windows.Media.SolidColorBrush(Palette.Instance.GreyLightTransparent);
            }
        }

        /// <summary>
        /// Uses the same priority order as Color, with the dark variant of each palette color.
        /// </summary>
        public System.Windows.Media.SolidColorBrush BorderColor
        {
            get
            {
                if (IsSelected || IsActive)
                {
                    return new System.Windows.Media.SolidColorBrush(Palette.Instance.GreenDark);
                }
                else
                {
                    if (CurrentAlternative.IsValidationValid == false || CurrentAlternative.IsValidationZoneInvalid == true)
                    {
                        return new System.Windows.Media.SolidColorBrush(Palette.Instance.RedDark);
                    }
                    else
                    {
                        if (CurrentAlternative.Confidence >= 80)
                        {
                            return new System.Windows.Media.SolidColorBrush(Palette.Instance.GreyDark);
                        }

                        if (CurrentAlternative.Confidence < 80 && CurrentAlternative.Confidence >= 50)
                        {
                            return new System.Windows.Media.SolidColorBrush(Palette.Instance.BlueDark);
                        }

                        if (CurrentAlternative.Confidence < 50)
                        {
                            return new System.Windows.Media.SolidColorBrush(Palette.Instance.OrangeDark);
                        }
                    }
                }

                return new System.Windows.Media.SolidColorBrush(Palette.Instance.GreyDark);
            }
        }
        /// <summary>
        /// Changing IsActive raises no notification. Color and BorderColor pick up its value only
        /// when something else makes bindings re-read them, such as an IsSelected change.
        /// </summary>
        public bool IsActive { get; set; }
        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Skips assignments that change nothing. A real change also announces Color and
                // BorderColor, because both depend on selection.
                if (value == _isSelected) return;

                _isSelected = value;
                OnPropertyChanged("IsSelected");
                OnPropertyChanged("BorderColor");
                OnPropertyChanged("Color");
            }
        }

        private Point _connectorHotspot;
        public Point ConnectorHotspot
        {
            get { return this._connectorHotspot; }
            set
            {
                if (this._connectorHotspot != value)
                {
                    this._connectorHotspot = value;
                    this.OnPropertyChanged("ConnectorHotspot");
                }
            }
        }
        private string _zoneName;

        public string ZoneName
        {
            get { return _zoneName; }
            // Notifies on every assignment, even when the name is unchanged.
            set { _zoneName = value; OnPropertyChanged("ZoneName"); }
        }

        /// <summary>
        /// Reads come from the line but writes go to the line's first word, so the line needs at
        /// least one word or First() throws. After the left edge moves, a width larger than 100
        /// minus the new left is cut down through RegionWidth. For example, Left 70 with Width 40
        /// asks for Width 30.
        /// </summary>
        public double RegionLocX
        {
            get { return CurrentAlternative.Line.Left; }
            set
            {
                CurrentAlternative.Line.Words.First().Left = value;

                if (CurrentAlternative.Line.Width > 100 - value)
                {
                    RegionWidth = 100 - value;
                }

                OnPropertyChanged("RegionLocX");
                // X is announced too, because it is derived from the same line value.
                OnPropertyChanged("X");
            }
        }

        /// <summary>
        /// Vertical counterpart of RegionLocX: a height above 100 minus the new top is reduced
        /// through RegionHeight.
        /// </summary>
        public double RegionLocY
        {
            get { return CurrentAlternative.Line.Top; }
            set
            {
                CurrentAlternative.Line.Words.First().Top = value;

                if (CurrentAlternative.Line.Height > 100 - value)
                {
                    RegionHeight = 100 - value;
                }

                OnPropertyChanged("RegionLocY");
                OnPropertyChanged("Y");
            }
        }

        public double RegionWidth
        {
            get { return CurrentAlternative.Line.Width; }
            set
            {
                // A width beyond 100 minus the line's current left is ignored. The notifications
                // below are still raised, so bindings re-read the unchanged value.
                if (value <= 100 - CurrentAlternative.Line.Left)
                {
                    CurrentAlternative.Line.Words.First().Width = value;
                }

                OnPropertyChanged("RegionWidth");
                OnPropertyChanged("Width");
                   
            }
        }

        public double RegionHeight
        {
            get { return CurrentAlternative.Line.Height; }
            set
            {
                // Same bound as RegionWidth, using the line's top. Out-of-range heights leave the
                // word unchanged.
                if (value <= 100 - CurrentAlternative.Line.Top)
                {
                    CurrentAlternative.Line.Words.First().Height = value;
                }

                OnPropertyChanged("RegionHeight");
                OnPropertyChanged("Height");
                   
            }
        }

        /// <summary>
        /// Lets bindings re-read every region value and its pixel counterpart, for example after
        /// the line changed outside these setters. The styling values derived from Height are not
        /// announced here.
        /// </summary>
        public void RefreshZone()
        {
            OnPropertyChanged("RegionHeight");
            OnPropertyChanged("Height");

            OnPropertyChanged("RegionWidth");
            OnPropertyChanged("Width");

            OnPropertyChanged("RegionLocX");
            OnPropertyChanged("X");

            OnPropertyChanged("RegionLocY");
            OnPropertyChanged("Y");
        }
    }
}
