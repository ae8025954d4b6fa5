/*
 * Shows one alternative of an extraction result as a movable zone on a page image, converting
 * between pixel coordinates and the normalized fractions stored on the alternative's line. The
 * parent ImageViewerViewModelZ supplies the header mode, and changes to description or confidence
 * mark its page as unconfirmed. Zones built as search results hide header, description and
 * whitelist flags and use their own color codes. Color, GetGridColor and G rank the alternative
 * the same way: invalidity first, then confidence against the result's upper and lower thresholds.
 */
using System;
using System.Linq;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    public class SelectionZoneZ
    {
        private bool _isSelected;
        /// <summary>
        /// Affects only the codes that GetGridColor returns for search results.
        /// </summary>
        private bool _isSearchExistingField;

        /// <summary>
        /// This constructor assigns only an Id, so members that read the alternative, parent or
        /// settings need the full constructor.
        /// </summary>
        public SelectionZoneZ()
        {
            Id = Guid.NewGuid();
        }

        public SelectionZoneZ(Double imgWidth, Double imgHeight, IAlternative item, IExtractionResult extractionResult, ZoneSelectionSettings settings, ValidationPage activePage, bool isSearchResult, ImageViewerViewModelZ parent)
        {
            ImgWidth = imgWidth;
            ImgHeight = imgHeight;
            CurrentAlternative = item;
            ActivePage = activePage;
            ExtractionResult = extractionResult;
            Parent = parent;
            Settings = settings;
            // SearchResultVisibility is set only here, so a zone's search-result status stays
            // fixed for its lifetime.
            if (isSearchResult)
            {
                SearchResultVisibility = true;
            }
            // Every zone gets a fresh Id, even when two zones wrap the same alternative.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Id of the zone
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Reference to ImageViewerViewModel parent
        /// </summary>
        private ImageViewerViewModelZ Parent { get; set; }

        /// <summary>
        /// Current alternative of the field zone
        /// </summary>
        private IAlternative CurrentAlternative { get; set; }

        /// <summary>
        /// Extraction result of the field zone
        /// </summary>
        private IExtractionResult ExtractionResult { get; set; }

        /// <summary>
        /// Zone selection settings
        /// </summary>
        private ZoneSelectionSettings Settings { get; set; }

        /// <summary>
        /// Current validation page of the field zone
        /// </summary>
        private ValidationPage ActivePage { get; set; }

        /// <summary>
        /// Get the current alternative of the field zone
        /// </summary>
        /// <returns></returns>
        internal IAlternative GetCurrentAlternative()
        {
            return CurrentAlternative;
        }

        public string ModelScores
        {
            get
            {
                // Returns an empty string unless the alternative is an Alternative with at least
                // one visual detection. A null detection list also gives an empty string.
                if (CurrentAlternative is not Alternative alt ||
                    alt.VisualDetections is not { Count: > 0 } detections)
                    return string.Empty;
                // Scores are scaled to percent with at most one decimal, so scores 0.876 and 0.9
                // give "87.6/100; 90/100".
                return string.Join("; ", detections.Select(detection => $"{detection.Score * 100:0.#}/100"));
            }
        }

        /// <summary>
        /// Get the extraction result of the field zone
        /// </summary>
        /// <returns></returns>
        internal IExtractionResult GetExtractionResult()
        {
            return ExtractionResult;
        }

        /// <summary>
        /// Get the current validation page of the field zone
        /// </summary>
        /// <returns></returns>
        internal ValidationPage GetActiveValidationPage()
        {
            return ActivePage;
        }

        /// <summary>
        /// Image width
        /// </summary>
        private Double ImgWidth { get; set; }

        /// <summary>
        /// Image height
        /// </summary>
        private Double ImgHeight { get; set; }

        public string Header
        {
            get
            {
                // Search results never show a header.
                if (SearchResultVisibility)
                {
                    return "";
                }
                else
                {
                    switch (Parent.ZoneHeaderType)
                    {
                        case ZoneHeaderTypes.DescriptionValue:
                            // The DescriptionValue and Preview modes both show the description,
                            // with "" in place of null.
                            return CurrentAlternative.DescriptionValue ?? "";
                        case ZoneHeaderTypes.FieldName:
                            return ExtractionResult.ExtractionField.Name;
                        case ZoneHeaderTypes.NoHeader:
                            return "";
                        case ZoneHeaderTypes.Preview:
                            return CurrentAlternative.DescriptionValue ?? "";
                        default:
                            // Any header type added to the enum needs a case here, or reading
                            // Header throws.
                            throw new Exception("Unhandled ZoneHeaderType: " + Parent.ZoneHeaderType.ToString());
                    }
                }
            }
        }

        public string DescriptionValue
        {
            set
            {
                // Assigning the current value does nothing. A real change marks the page
                // unconfirmed and stores the text as LastRefusalGround on the parent's parent.
                if (value != CurrentAlternative.DescriptionValue)
                {
                    Parent.IsPageConfirmed = false;
                    CurrentAlternative.DescriptionValue = value;
                    Parent.Parent.LastRefusalGround = value;
                }
            }
        }

        public bool GetDescriptionValueVisibility()
        {
            if (SearchResultVisibility)
            {
                return false;
            }
            else
            {
                double confidence;
                // The settings level picks the threshold. High uses the upper bound, Medium the
                // lower bound, and Low or any other level uses 0, so every non-negative confidence
                // passes.
                switch (Settings.ValidConfidenceLevel)
                {
                    case ValidConfidenceLevels.High:
                        confidence = ExtractionResult.ValidationMinConfidenceUpper;
                        break;
                    case ValidConfidenceLevels.Medium:
                        confidence = ExtractionResult.ValidationMinConfidenceLower;
                        break;
                    case ValidConfidenceLevels.Low:
                        confidence = 0d;
                        break;
                    default:
                        confidence = 0d;
                        break;
                }

                // Visible only in Preview mode. For example, with Medium and a lower bound of 0.6,
                // confidence 0.7 shows the description and 0.5 does not.
                return Parent.ZoneHeaderType == ZoneHeaderTypes.Preview && CurrentAlternative.Confidence >= confidence;
            }
        }

        public bool WlDossier
        {
            get
            {
                // For zones that are not search results, the alternative must be an Alternative or
                // the cast throws InvalidCastException. WlGlobal has the same requirement.
                return SearchResultVisibility ? false : ((Alternative)CurrentAlternative)._isDossierWhitelistFound;
            }
        }

        public bool WlGlobal
        {
            get
            {
                return SearchResultVisibility ? false : ((Alternative)CurrentAlternative)._isGlobalWhitelistFound;
            }
        }

        private bool SearchResultVisibility { get; set; }

        public bool GetSearchResultVisibility()
        {
            return SearchResultVisibility;
        }

        public virtual Double X
        {
            get
            {
                // Getters return 0 when the alternative has no Line. The setters dereference Line
                // and require one.
                var line = CurrentAlternative.Line;
                if (line == null) return 0;
                return ImgWidth * line.Left;
            }
            set
            {
                var line = CurrentAlternative.Line;
                // Writes only the first word's Left, clamped so the zone stays inside the image.
                // With ImgWidth 1000 and line width 0.3, setting 800 gives 0.8 + 0.3 > 1, so Left
                // becomes 0.7.
                if (value < 0)
                {
                    line.Words.First().Left = 0;
                }
                else if (((value / ImgWidth) + line.Width) > 1)
                {
                    line.Words.First().Left = 1 - line.Width;
                }
                else
                {
                    line.Words.First().Left = value / ImgWidth;
                }
            }
        }

        public virtual Double Y
        {
            get
            {
                var line = CurrentAlternative.Line;
                if (line == null) return 0;
                return ImgHeight * line.Top;
            }
            set
            {
                var line = CurrentAlternative.Line;
                // Uses the same clamp vertically, against ImgHeight and the line height.
                if (value < 0)
                {
                    line.Words.First().Top = 0;
                }
                else if (((value / ImgHeight) + line.Height) > 1)
                {
                    line.Words.First().Top = 1 - line.Height;
                }
                else
                {
                    line.Words.First().Top = value / ImgHeight;
                }
            }
        }

        public Double Width
        {
            get
            {
                var line = CurrentAlternative.Line;
                if (line == null) return 0;
                return ImgWidth * line.Width;
            }
            set
            {
                var line = CurrentAlternative.Line;
                // Width is capped at the space to the right of the line. With ImgWidth 1000 and
                // Left 0.6, setting 500 stores min(0.5, 0.4) = 0.4.
                line.Words.First().Width = Math.Min(value / ImgWidth, 1 - line.Left);
            }
        }

        public Double Height
        {
            get
            {
                var line = CurrentAlternative.Line;
                if (line == null) return 0;
                return ImgHeight * line.Height;
            }
            set
            {
                var line = CurrentAlternative.Line;
                // Uses the same cap vertically, measured from the line's Top.
                line.Words[0].Height = Math.Min(value / ImgHeight, 1 - line.Top);
            }
        }

        public bool GetIsSelected()
        {
            return _isSelected;
        }

        public string GetText()
        {
            return CurrentAlternative.Value;
        }

        public string GetDescriptionValue()
        {
            return CurrentAlternative.DescriptionValue;
        }

        public Boolean IsSelected
        {
            set
            {
                _isSelected = value;
            }
        }

        public Boolean IsActive { get; set; }

        public Double Confidence
        {
            set
            {
                // Any assignment, even one that keeps the same value, marks the parent's page
                // unconfirmed.
                CurrentAlternative.Confidence = value;
                Parent.IsPageConfirmed = false;
            }
        }

        public bool IsSearchExistingField
        {
            set
            {
                _isSearchExistingField = value;
            }
        }

        public bool GetIsSearchExistingField()
        {
            return _isSearchExistingField;
        }

        public string Color
        {
            get
            {
                // Search results return "sr" when unselected and "srg" when selected.
                if (SearchResultVisibility)
                {
                    if (!_isSelected)
                    {
                        return "sr"; 
                    }
                    else
                    {
                        return "srg"; 
                    }
                }
                else
                {
                    // Selection or the active flag overrides the validity and confidence ranking
                    // below.
                    if (_isSelected || IsActive)
                    {
                        return "green";
                    }
                    else if (!CurrentAlternative.IsValidationValid || CurrentAlternative.IsValidationZoneInvalid)
                    {
                        // Alternatives that fail validation, or whose zone is flagged invalid,
                        // return "r" whatever their confidence.
                        return "r";
                    }
                    else if (CurrentAlternative.Confidence >= ExtractionResult.ValidationMinConfidenceUpper)
                    {
                        return "g";
                    }
                    else if (CurrentAlternative.Confidence < ExtractionResult.ValidationMinConfidenceUpper && CurrentAlternative.Confidence >= ExtractionResult.ValidationMinConfidenceLower)
                    {
                        // With an upper bound of 0.9 and a lower bound of 0.6, confidence 0.95
                        // gives "g", 0.75 gives "b" and 0.4 gives "o".
                        return "b";
                    }
                    else if (CurrentAlternative.Confidence < ExtractionResult.ValidationMinConfidenceLower)
                    {
                        return "o";
                    }
                    else
                    {
                        // Reached only when none of the confidence comparisons hold.
                        return "g";
                    }
                }
            }
        }

        public string GetGridColor()
        {
            if (SearchResultVisibility)
            {
                // Search results use "o", or "oe" once IsSearchExistingField has been set true.
                return _isSearchExistingField == false ? "o": "oe";
            }
            else
            {
                // Uses the same ranking as Color but without the selection override, so the grid
                // shows validity and confidence even for the selected zone.
                if (!CurrentAlternative.IsValidationValid || CurrentAlternative.IsValidationZoneInvalid)
                {
                    return "r";
                }
                else if (CurrentAlternative.Confidence >= ExtractionResult.ValidationMinConfidenceUpper)
                {
                    return "g";
                }
                else if (CurrentAlternative.Confidence < ExtractionResult.ValidationMinConfidenceUpper && CurrentAlternative.Confidence >= ExtractionResult.ValidationMinConfidenceLower)
                {
                    return "b";
                }
                else if (CurrentAlternative.Confidence < ExtractionResult.ValidationMinConfidenceLower)
                {
                    return "o";
                }
                else
                {
                    return "g";
                }
            }
        }

        public string G
        {
            get
            {
                if (SearchResultVisibility)
                {
                    // Returns codes from the same ranking. "G0" marks search results, "G1"
                    // invalid, "G2" at or above the upper bound, "G3" between the bounds, "G4"
                    // below the lower bound, and "G9" when no comparison holds.
                    return "G0";
                }
                if (!CurrentAlternative.IsValidationValid || CurrentAlternative.IsValidationZoneInvalid)
                {
                    return "G1";
                }
                else if (CurrentAlternative.Confidence >= ExtractionResult.ValidationMinConfidenceUpper)
                {
                    return "G2";
                }
                else if (CurrentAlternative.Confidence < ExtractionResult.ValidationMinConfidenceUpper && CurrentAlternative.Confidence >= ExtractionResult.ValidationMinConfidenceLower)
                {
                    return "G3";
                }
                else if (CurrentAlternative.Confidence < ExtractionResult.ValidationMinConfidenceLower)
                {
                    return "G4";
                }
                else
                {
                    return "G9";
                }
            }
        }
    }
}
