/*
 * Holds the deshade filter's size limits, adjustments and unit, saved as attributes on the
 * filter's own element beside the IsEnabled child that BaseFilter writes. LoadFromXml selects that
 * element, lets the base read IsEnabled, then reads each attribute. An absent or unreadable
 * attribute leaves the constructor default or the previous value in place. With default settings
 * the saved form is a Deshade element with MinWidth="50", MinHeight="20", the speckle, adjust and
 * Unit attributes, and an IsEnabled child.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters
{
    [Serializable]
    public class Deshade : BaseFilter
    {
        /// <summary>
        /// Defaults are in pixels, matching Unit: regions at least 50 by 20, speckles up to 12 by
        /// 12, and an adjustment of 1 in each direction.
        /// </summary>
        public Deshade()
        {
            MinWidth = 50;
            MinHeight = 20;
            MaxSpeckleWidth = 12;
            MaxSpeckleHeight = 12;
            HorizontalAdjust = 1;
            VerticalAdjust = 1;
            Unit = MeasurementUnits.Pixels;
        }
        public int MinWidth { get; set; }

        public int MinHeight { get; set; }

        public int MaxSpeckleWidth { get; set; }

        public int MaxSpeckleHeight { get; set; }

        public int HorizontalAdjust { get; set; }

        public int VerticalAdjust { get; set; }

        public MeasurementUnits Unit { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {


            var x = base.SaveToXml(xml);
            x.SetAttribute(nameof(MinWidth), MinWidth.ToString());
            x.SetAttribute(nameof(MinHeight), MinHeight.ToString());
            x.SetAttribute(nameof(MaxSpeckleWidth), MaxSpeckleWidth.ToString());
            x.SetAttribute(nameof(MaxSpeckleHeight), MaxSpeckleHeight.ToString());
            x.SetAttribute(nameof(HorizontalAdjust), HorizontalAdjust.ToString());
            x.SetAttribute(nameof(VerticalAdjust), VerticalAdjust.ToString());
            // The enum is saved by member name, for example Pixels, so renaming a member of
            // MeasurementUnits means an older file's name fails TryParse on load and the current
            // Unit is kept.
            x.SetAttribute(nameof(Unit), Unit.ToString());

            return x;
        }

        /// <summary>
        /// Finds its element by class name, the same name base.SaveToXml uses for this type.
        /// </summary>
        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(nameof(Deshade));
            base.LoadFromXml(xnThisNode, optional);
            // Each ReadInt passes the current value as its fallback, so a file without
            // MaxSpeckleHeight, say, keeps 12 from the constructor.
            MinWidth = ReadInt(xnThisNode, nameof(MinWidth), MinWidth);
            MinHeight = ReadInt(xnThisNode, nameof(MinHeight), MinHeight);
            MaxSpeckleWidth = ReadInt(xnThisNode, nameof(MaxSpeckleWidth), MaxSpeckleWidth);
            MaxSpeckleHeight = ReadInt(xnThisNode, nameof(MaxSpeckleHeight), MaxSpeckleHeight);
            HorizontalAdjust = ReadInt(xnThisNode, nameof(HorizontalAdjust), HorizontalAdjust);
            VerticalAdjust = ReadInt(xnThisNode, nameof(VerticalAdjust), VerticalAdjust);
            MeasurementUnits unit;
            // Enum.TryParse accepts a member name or a number. When it fails, including when the
            // node or attribute is missing, Unit is left unchanged.
            if (Enum.TryParse(xnThisNode?.Attributes?[nameof(Unit)]?.Value, out unit))
                Unit = unit;
            return this;
        }
        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {

            var rc = new List<ValidateResult>();
            return rc;
        }

    }
}
