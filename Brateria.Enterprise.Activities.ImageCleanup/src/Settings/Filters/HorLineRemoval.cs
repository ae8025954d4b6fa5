/*
 * Holds the horizontal line filter's length, thickness, gap, edge and character-repair settings
 * plus their unit, stored as attributes of the element BaseFilter names after the type. Integers
 * are written with the invariant culture, and ReadInt also parses invariantly, so they read back
 * unchanged. In LoadFromXml every value whose attribute is missing or does not parse keeps what it
 * held before. Loading a file that lacks an attribute therefore leaves that setting at its
 * constructor default.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters
{
    [Serializable]
    public class HorLineRemoval : BaseFilter
    {
        /// <summary>
        /// Defaults mirror VertLineRemoval with the axes swapped. Lines must be at least 200 long
        /// and at most 20 high, in pixels.
        /// </summary>
        public HorLineRemoval()
        {
            MinLength = 200;
            MaxHeight = 20;
            MaxGap = 2;
            EdgeCleanFactor = 2;
            RepairChars = false;
            RepairMaxWidth = 40;
            RepairMinHeight = 4;
            Unit = MeasurementUnits.Pixels;
        }

        public int MinLength { get; set; }
        public int MaxHeight { get; set; }
        public int MaxGap { get; set; }
        public int EdgeCleanFactor { get; set; }
        public bool RepairChars { get; set; }
        public int RepairMaxWidth { get; set; }
        public int RepairMinHeight { get; set; }
        public MeasurementUnits Unit { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var x = base.SaveToXml(xml);
            x.SetAttribute(nameof(MinLength), MinLength.ToString(CultureInfo.InvariantCulture));
            x.SetAttribute(nameof(MaxHeight), MaxHeight.ToString(CultureInfo.InvariantCulture));
            x.SetAttribute(nameof(MaxGap), MaxGap.ToString(CultureInfo.InvariantCulture));
            x.SetAttribute(nameof(EdgeCleanFactor), EdgeCleanFactor.ToString(CultureInfo.InvariantCulture));
            // Writes True or False; bool.TryParse below accepts either case, so hand-edited
            // lowercase values load too.
            x.SetAttribute(nameof(RepairChars), RepairChars.ToString(CultureInfo.InvariantCulture));
            x.SetAttribute(nameof(RepairMaxWidth), RepairMaxWidth.ToString(CultureInfo.InvariantCulture));
            x.SetAttribute(nameof(RepairMinHeight), RepairMinHeight.ToString(CultureInfo.InvariantCulture));
            x.SetAttribute(nameof(Unit), Unit.ToString());

            return x;
        }

        /// <summary>
        /// Finds its element by class name, the same name base.SaveToXml uses for this type.
        /// </summary>
        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(nameof(HorLineRemoval));
            base.LoadFromXml(xnThisNode, optional);
            // A missing HorLineRemoval child gives a null node, and ReadInt then returns the
            // fallback, so every integer stays as it was.
            MinLength = ReadInt(xnThisNode, nameof(MinLength), MinLength);
            MaxHeight = ReadInt(xnThisNode, nameof(MaxHeight), MaxHeight);
            MaxGap = ReadInt(xnThisNode, nameof(MaxGap), MaxGap);
            EdgeCleanFactor = ReadInt(xnThisNode, nameof(EdgeCleanFactor), EdgeCleanFactor);
            bool repair;
            if (bool.TryParse(xnThisNode?.Attributes?[nameof(RepairChars)]?.Value, out repair))
                RepairChars = repair;
            RepairMaxWidth = ReadInt(xnThisNode, nameof(RepairMaxWidth), RepairMaxWidth);
            RepairMinHeight = ReadInt(xnThisNode, nameof(RepairMinHeight), RepairMinHeight);
            // Unit is written by member name, and Enum.TryParse turns it back. Unit is left
            // untouched when the attribute is absent or does not parse.
            MeasurementUnits unit;
            if (Enum.TryParse(xnThisNode?.Attributes?[nameof(Unit)]?.Value, out unit))
                Unit = unit;
            return this;
        }
    }
}
