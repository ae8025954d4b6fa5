using System;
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

            return x;
        }

        /// <summary>
        /// Finds its element by class name, the same name base.SaveToXml uses for this type.
        /// </summary>
        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(nameof(StreakRemoval));
            base.LoadFromXml(xnThisNode, optional);
            return this;
        }
    }
}
