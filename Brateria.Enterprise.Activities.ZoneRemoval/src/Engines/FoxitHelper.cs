/*
 * Static helpers for zone removal with the Foxit SDK: they map color settings to Foxit values,
 * turn a fractional zone into page coordinates for each rotation, produce the local time and
 * random identifiers, and align redacted text with its original. FindRedactedBlocks fills
 * StartIndex and EndIndex on the shared PagePosition list. UpdateRedactedString then inserts
 * replacement text only for entries whose EndIndex is above zero, so it must run after
 * FindRedactedBlocks.
 */
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Activities.ZoneRemoval.Common;


namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines
{
    public class FoxitHelper
    {
        /// <summary>
        /// Each listed color maps to a fixed uint, None yields 0, and any other enum value throws.
        /// </summary>
        public static uint GetFoxitColor(ZoneRemovalColors color)
        {
            switch (color)
            {
                case ZoneRemovalColors.Black:
                    return 4278190080;
                case ZoneRemovalColors.Blue:
                    return 4278190335;
                case ZoneRemovalColors.Green:
                    return 4278255360;
                case ZoneRemovalColors.Grey:
                    return 4290756543;
                case ZoneRemovalColors.Orange:
                    return 4294944000;
                case ZoneRemovalColors.Red:
                    return 4294901760;
                case ZoneRemovalColors.White:
                    return 4294967295;
                case ZoneRemovalColors.Yellow:
                    return 4294967040;
                case ZoneRemovalColors.DarkGrey:
                    return 4289045926;
                case ZoneRemovalColors.None:
                    return 0;
                default:
                    throw new Exception("Unhandled zone removal color: " + color);
            }
        }
        /// <summary>
        /// Zone fields are fractions of the page measured from the top, scaled to page units with
        /// the origin at the bottom, and width and height swap roles at 90 and 270 degrees. Example
        /// at rotation 0 on a 600 by 800 page with Left 0.1, Top 0.2, Width 0.5 and Height 0.1:
        /// left 60, bottom 560, right 360, top 640, before the box offsets are added.
        /// </summary>
        public static void AdjustCoordinatesForRotation(
     OcrLine zone,
     foxit.common.Rotation rotation,
     double pageWidth,
     double pageHeight,
     foxit.common.fxcrt.RectF box,
     out double left,
     out double bottom,
     out double right,
     out double top)
        {
            // Out parameters must be assigned, and a rotation outside the four cases leaves all
            // four equal to the box offsets.
            left = 0;
            bottom = 0;
            right = 0;
            top = 0;

            float offsetX = box.left;   // MediaBox left offset
            float offsetY = box.bottom; // MediaBox bottom offset

            switch (rotation)
            {
                case foxit.common.Rotation.e_Rotation0: // no rotation
                    left = pageWidth * zone.Left;
                    bottom = pageHeight * (1 - zone.Top - zone.Height);
                    right = pageWidth * (zone.Left + zone.Width);
                    top = pageHeight * (1 - zone.Top);
                    break;

                case foxit.common.Rotation.e_Rotation90: // 90° rotation
                    left = pageHeight * zone.Top;
                    bottom = pageWidth * zone.Left;
                    right = pageHeight * (zone.Top + zone.Height);
                    top = pageWidth * (zone.Left + zone.Width);
                    break;

                case foxit.common.Rotation.e_Rotation180: // 180° rotation
                    left = pageWidth * (1 - zone.Left - zone.Width);
                    bottom = pageHeight * (zone.Top);
                    right = pageWidth * (1 - zone.Left);
                    top = pageHeight * (zone.Top + zone.Height);
                    break;

                case foxit.common.Rotation.e_Rotation270: // 270° rotation
                    left = pageHeight * (1 - zone.Top - zone.Height);
                    bottom = pageWidth * (1 - zone.Left - zone.Width);
                    right = pageHeight * (1 - zone.Top);
                    top = pageWidth * (1 - zone.Left);
                    break;
            }

            // Adjust for CropBox/MediaBox offsets
            left += offsetX;
            bottom += offsetY;
            right += offsetX;
            top += offsetY;
        }

     
        /// <summary>
        /// Copies each part of the current local time and its UTC offset into the Foxit DateTime
        /// fields.
        /// </summary>
        public static foxit.common.DateTime GetLocalDateTime()
        {
            DateTimeOffset timestamp = DateTimeOffset.Now;

            foxit.common.DateTime time = new foxit.common.DateTime()
            {
                year = (ushort)timestamp.Year,
                month = (ushort)timestamp.Month,
                day = (ushort)timestamp.Day,
                hour = (ushort)timestamp.Hour,
                minute = (ushort)timestamp.Minute,
                second = (ushort)timestamp.Second,
                utc_hour_offset = (short)timestamp.Offset.Hours,
                utc_minute_offset = (ushort)timestamp.Offset.Minutes
            };

            return time;
        }

        /// <summary>
        /// Returns a new GUID in its default hyphenated 36-character form.
        /// </summary>
        public static string RandomUID()
        {
            return Guid.NewGuid().ToString();
        }

        internal static string UpdateRedactedString(
            string redacted,
            List<PagePosition> pagePositions,
            string replacementPrefix)
        {
            // Walks backwards so an insertion never shifts the StartIndex of entries still to
            // come, provided the list is in ascending StartIndex order.
            for (int i = pagePositions.Count - 1; i >= 0; i--)
            {
                PagePosition pagePosition = pagePositions[i];

                // An EndIndex of 0 marks an entry FindRedactedBlocks did not locate, so it is
                // skipped, as is every entry once the string is empty.
                if (pagePosition.EndIndex > 0 && redacted.Length > 0)
                {
                    string replacementPart = pagePosition.ReplacementPart;

                    // A trailing space is added when the character at StartIndex is an uppercase
                    // letter or lies in '=' to 'z', and also when it is a digit, but only if
                    // StartIndex is above 0.
                    if (pagePosition.StartIndex < redacted.Length &&
                        ((pagePosition.StartIndex > 0 &&
                         redacted[pagePosition.StartIndex] >= '0' && redacted[pagePosition.StartIndex] <= '9') ||
                        (redacted[pagePosition.StartIndex] >= 'A' && redacted[pagePosition.StartIndex] <= 'Z') ||
                        (redacted[pagePosition.StartIndex] >= '=' && redacted[pagePosition.StartIndex] <= 'z')))
                    {
                        replacementPart += " ";
                    }

                    // A leading space uses the same ranges on the preceding character and needs
                    // StartIndex of at least 2. Example: redacted abcXYZ with StartIndex 3 and
                    // part [R] becomes abc [R] XYZ.
                    if (pagePosition.StartIndex - 1 > 0 &&
                        ((redacted[pagePosition.StartIndex - 1] >= '0' && redacted[pagePosition.StartIndex - 1] <= '9') ||
                         (redacted[pagePosition.StartIndex - 1] >= 'A' && redacted[pagePosition.StartIndex - 1] <= 'Z') ||
                         (redacted[pagePosition.StartIndex - 1] >= '=' && redacted[pagePosition.StartIndex - 1] <= 'z')))
                    {
                        replacementPart = " " + replacementPart;
                    }

                    // A non-blank prefix is trimmed and joined to the padded part with one more
                    // space.
                    if (!string.IsNullOrWhiteSpace(replacementPrefix))
                    {
                        replacementPart = replacementPrefix.Trim() + " " + replacementPart;
                    }

                    redacted = redacted.Insert(pagePosition.StartIndex, replacementPart);
                }
            }

            return redacted;
        }


        /// <summary>
        /// Records where each RedactedPart occurs in original at a different index than in
        /// redacted, with equal text before it. Example: original "Name John here", redacted "Name
        /// here", part John: index 5 against -1, prefixes "Name " match, so StartIndex 5 and
        /// EndIndex 9.
        /// </summary>
        internal static void FindRedactedBlocks(
     string original,
     string redacted,
     List<PagePosition> pagePositions)
        {
            for (int y = 0; y < pagePositions.Count; y++)
            {
                int firstIndex = 0;
                PagePosition pagePosition = pagePositions[y];

                // After a match found at the same index in both strings, the search restarts one
                // character further on.
                while (pagePosition.EndIndex == 0 && firstIndex < original.Length)
                {
                    int reductedOriginalIndex = original.IndexOf(pagePosition.RedactedPart,
                                                                 firstIndex,
                                                                 StringComparison.OrdinalIgnoreCase);
                    // A part missing from original ends the whole method, leaving every later
                    // entry unlocated.
                    if (reductedOriginalIndex == -1)
                        return;

                    string splitRawPdfContent = redacted;
                    int reductedReplacedIndex = splitRawPdfContent.IndexOf(pagePosition.RedactedPart,
                                                                          firstIndex,
                                                                          StringComparison.OrdinalIgnoreCase);

                    if (reductedOriginalIndex != reductedReplacedIndex)
                    {
                        // The method also stops when redacted is shorter than the match index,
                        // because the slice throws.
                        try
                        {
                            // Prefix check
                            if (reductedOriginalIndex > 0 &&
                                !original[..reductedOriginalIndex].Equals(splitRawPdfContent[..reductedOriginalIndex]))
                            {
                                return;
                            }
                        }
                        catch (Exception)
                        {
                            return;
                        }

                        pagePosition.StartIndex = reductedOriginalIndex;
                        pagePosition.EndIndex = reductedOriginalIndex + pagePosition.RedactedPart.Length;

                        // Removing the match from the local original keeps it aligned with
                        // redacted, so later entries get indexes in the text with earlier parts
                        // removed.
                        original = original.Remove(pagePosition.StartIndex, pagePosition.RedactedPart.Length);
                    }


                    firstIndex = reductedOriginalIndex + 1;
                }
            }
        }
    }
}
