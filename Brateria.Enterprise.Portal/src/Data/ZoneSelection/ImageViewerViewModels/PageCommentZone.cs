/*
 * Places a ValidationPageComment on a rendered page image. It converts between the comment's
 * fractional Left/Top and the pixel X/Y, using the image size given at construction. Selection and
 * active state only choose the marker Color. Text is write-only, and the value is read back
 * through GetText.
 */
using System;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    public class PageCommentZone
    {
        private bool _isSelected;

        /// <summary>
        /// This constructor leaves Comment unset, so Id, X, Y, Text and GetText need the other
        /// constructor.
        /// </summary>
        public PageCommentZone()
        {
        }

        /// <summary>
        /// Width and height are the rendered image size in pixels. They must be non-zero for the X
        /// and Y setters to store finite fractions.
        /// </summary>
        public PageCommentZone(Double imgWidth, Double imgHeight, ValidationPageComment comment, ValidationPage activePage, ImageViewerViewModelZ parent)
        {
            ImgWidth = imgWidth;
            ImgHeight = imgHeight;
            Comment = comment;
            ActivePage = activePage;
        }

        /// <summary>
        /// Current validation page of the field zone
        /// </summary>
        private ValidationPage ActivePage { get; set; }

        /// <summary>
        /// Comment of the zone
        /// </summary>
        private ValidationPageComment Comment { get; set; }

        /// <summary>
        /// Get the current validation page of the field zone
        /// </summary>
        /// <returns></returns>
        internal ValidationPage GetActiveValidationPage()
        {
            return ActivePage;
        }

        /// <summary>
        /// Get the current comment of the field zone
        /// </summary>
        /// <returns></returns>
        internal ValidationPageComment GetActiveComment()
        {
            return Comment;
        }

        public Guid Id
        {
            get
            {
                return Comment.Id;
            }
        }

        /// <summary>
        /// Image width
        /// </summary>
        private Double ImgWidth { get; set; }

        /// <summary>
        /// Image height
        /// </summary>
        private Double ImgHeight { get; set; }

        public string Text
        {
            set
            {
                Comment.Text = value;
            }
        }

        public virtual Double X
        {
            get 
            {
                // Left is stored as a fraction of the image width. With ImgWidth 800 and Left
                // 0.25, X reads 200, and setting X to 400 stores 0.5.
                return ImgWidth * Comment.Left;
            }
            set
            {
                // Negative positions clamp to the left edge. Positions past the image width are
                // stored as fractions above 1 without clamping.
                if (value < 0)
                {
                    Comment.Left = 0;
                }
                else
                {
                    Comment.Left = value / ImgWidth;
                }
            }
        }

        public virtual Double Y
        {
            get
            {
                // Uses the same scheme vertically, with ImgHeight and Top. Negative values clamp
                // to 0.
                return ImgHeight * Comment.Top;
            }
            set
            {
                if (value < 0)
                {
                    Comment.Top = 0;
                }
                else
                {
                    Comment.Top = value / ImgHeight;
                }
            }
        }

        public string Color
        {
            get
            {
                // Selected or active comments return "b", and all others return "o".
                if (_isSelected || IsActive)
                {
                    return "b";
                }
                return "o";
            }
        }

        public bool GetIsSelected()
        {
            return _isSelected;
        }

        public string GetText()
        {
            return Comment.Text;
        }

        public Boolean IsSelected
        {
            set
            {
                _isSelected = value;
            }
        }

        public Boolean IsActive { get; set; }
    }
}
