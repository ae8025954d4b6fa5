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

            return x;
        }

        /// <summary>
        /// Finds its element by class name, the same name base.SaveToXml uses for this type.
        /// </summary>
        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(nameof(VertLineRemoval));
            base.LoadFromXml(xnThisNode, optional);
            return this;
        }
    }
}
