/*
 * Holds the streak filter's maximum width and its unit as attributes on the filter element,
 * alongside the IsEnabled child from BaseFilter. LoadFromXml selects that element by type name and
 * reads the flag through the base. It then changes MaxWidth and Unit only where the attribute is
 * present and parses.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters
{
    [Serializable]
    public class StreakRemoval : BaseFilter
    {
        /// <summary>
        /// By default only streaks up to 1 pixel wide, since Unit is pixels.
        /// </summary>
        public StreakRemoval()
        {
            MaxWidth = 1;
            Unit = MeasurementUnits.Pixels;
        }

        public int MaxWidth { get; set; }

        public MeasurementUnits Unit { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {


            var x = base.SaveToXml(xml);
            x.SetAttribute(nameof(MaxWidth), MaxWidth.ToString(CultureInfo.InvariantCulture));
            x.SetAttribute(nameof(Unit), Unit.ToString());

            return x;
        }

        /// <summary>
        /// Finds its element by class name, the same name base.SaveToXml uses for this type.
        /// </summary>
        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(nameof(StreakRemoval));
            base.LoadFromXml(xnThisNode, optional);
            var el = xnThisNode as XmlElement;
            // A missing child gives null here, which skips both reads. A value such as abc for
            // MaxWidth fails TryParse and keeps the current width, 1 by default.
            if (el != null)
            {
                int width;
                if (el.HasAttribute(nameof(MaxWidth)) && int.TryParse(el.GetAttribute(nameof(MaxWidth)), NumberStyles.Integer, CultureInfo.InvariantCulture, out width))
                    MaxWidth = width;
                MeasurementUnits unit;
                if (el.HasAttribute(nameof(Unit)) && Enum.TryParse(el.GetAttribute(nameof(Unit)), out unit))
                    Unit = unit;
            }
            return this;
        }
    }
}
