using System;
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

            return x;
        }

        /// <summary>
        /// Finds its element by class name, the same name base.SaveToXml uses for this type.
        /// </summary>
        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(nameof(HorLineRemoval));
            base.LoadFromXml(xnThisNode, optional);
            return this;
        }
    }
}
