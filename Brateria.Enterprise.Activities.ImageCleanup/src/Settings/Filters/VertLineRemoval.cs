/*
 * Holds the vertical line filter's width, height, gap, edge and character-repair settings and
 * their unit, stored as attributes of the element BaseFilter names after the type. XmlConvert is
 * used to write the numbers and the flag. LoadFromXml selects that element, lets the base read
 * IsEnabled, and reads the attributes only when the child exists as an element. Integers fall back
 * to their current values when absent or unreadable, while RepairChars and Unit, if present, are
 * converted strictly.
 */
using System;
using System.Xml;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters
{
    [Serializable]
    public class VertLineRemoval : BaseFilter
    {
        /// <summary>
        /// Defaults mirror HorLineRemoval with the axes swapped. Lines must be at least 200 high
        /// and at most 20 wide, in pixels.
        /// </summary>
        public VertLineRemoval()
        {
            MaxWidth = 20;
            MinHeight = 200;
            MaxGap = 2;
            EdgeCleanFactor = 2;
            RepairChars = false;
            RepairMaxWidth = 40;
            RepairMinHeight = 4;
            Unit = MeasurementUnits.Pixels;
        }
        public int MaxWidth { get; set; }
        public int MinHeight { get; set; }
        public int MaxGap { get; set; }
        public int EdgeCleanFactor { get; set; }
        public bool RepairChars { get; set; }
        public int RepairMaxWidth { get; set; }
        public int RepairMinHeight { get; set; }
        public MeasurementUnits Unit { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {


            var x = base.SaveToXml(xml);
            x.SetAttribute(nameof(MaxWidth), XmlConvert.ToString(MaxWidth));
            x.SetAttribute(nameof(MinHeight), XmlConvert.ToString(MinHeight));
            x.SetAttribute(nameof(MaxGap), XmlConvert.ToString(MaxGap));
            x.SetAttribute(nameof(EdgeCleanFactor), XmlConvert.ToString(EdgeCleanFactor));
            // XmlConvert writes lowercase true or false; XmlConvert.ToBoolean reads those back and
            // also accepts 1 and 0.
            x.SetAttribute(nameof(RepairChars), XmlConvert.ToString(RepairChars));
            x.SetAttribute(nameof(RepairMaxWidth), XmlConvert.ToString(RepairMaxWidth));
            x.SetAttribute(nameof(RepairMinHeight), XmlConvert.ToString(RepairMinHeight));
            x.SetAttribute(nameof(Unit), Unit.ToString());

            return x;
        }

        /// <summary>
        /// Finds its element by class name, the same name base.SaveToXml uses for this type.
        /// </summary>
        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(nameof(VertLineRemoval));
            base.LoadFromXml(xnThisNode, optional);
            // When the child is absent, the pattern does not match and every value keeps what it
            // held.
            if (xnThisNode is XmlElement el)
            {
                MaxWidth = ReadInt(el, nameof(MaxWidth), MaxWidth);
                MinHeight = ReadInt(el, nameof(MinHeight), MinHeight);
                MaxGap = ReadInt(el, nameof(MaxGap), MaxGap);
                EdgeCleanFactor = ReadInt(el, nameof(EdgeCleanFactor), EdgeCleanFactor);
                // RepairChars text that is present but unreadable, such as yes, makes
                // XmlConvert.ToBoolean throw a FormatException instead of keeping the default.
                if (el.HasAttribute(nameof(RepairChars)))
                    RepairChars = XmlConvert.ToBoolean(el.GetAttribute(nameof(RepairChars)));
                RepairMaxWidth = ReadInt(el, nameof(RepairMaxWidth), RepairMaxWidth);
                RepairMinHeight = ReadInt(el, nameof(RepairMinHeight), RepairMinHeight);
                // Enum.Parse takes a member name such as Pixels or a number, and throws
                // ArgumentException for any other text.
                if (el.HasAttribute(nameof(Unit)))
                    Unit = (MeasurementUnits)Enum.Parse(typeof(MeasurementUnits), el.GetAttribute(nameof(Unit)));
            }
            return this;
        }
    }
}
