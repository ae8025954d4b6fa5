/*
 * Holds the black-border filter's gap value and crop flag on top of the shared enabled flag. Both
 * are written as attributes of the element that BaseFilter.SaveToXml names after the type.
 * LoadFromXml selects that same element by name, lets the base read IsEnabled, then reads the
 * attributes back with XmlConvert.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters
{
    [Serializable]
    public class BlackBorderRemoval : BaseFilter
    {
        /// <summary>
        /// WhiteNoiseGap starts at 1, and CropImage starts false.
        /// </summary>
        public BlackBorderRemoval()
        {
            WhiteNoiseGap = 1;
        }
        public int WhiteNoiseGap { get; set; }

        public bool CropImage { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {


            var x = base.SaveToXml(xml);
            // XmlConvert writes the bool as lowercase true or false, which XmlConvert.ToBoolean
            // below reads back.
            x.SetAttribute(nameof(WhiteNoiseGap), XmlConvert.ToString(WhiteNoiseGap));
            x.SetAttribute(nameof(CropImage), XmlConvert.ToString(CropImage));

            return x;
        }

        /// <summary>
        /// Selects its child by class name, the same name base.SaveToXml gives this type, then
        /// reads the shared flag.
        /// </summary>
        public override BaseFilter  LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode                     = xn.SelectSingleNode(nameof(BlackBorderRemoval));
            base.LoadFromXml(xnThisNode, optional);
            var xe = xnThisNode as XmlElement;
            // With no matching child, xe is null and both values keep their defaults. An attribute
            // that is present but not a valid number or boolean makes XmlConvert throw a
            // FormatException.
            if (xe != null && xe.HasAttribute(nameof(WhiteNoiseGap)))
                WhiteNoiseGap = XmlConvert.ToInt32(xe.GetAttribute(nameof(WhiteNoiseGap)));
            if (xe != null && xe.HasAttribute(nameof(CropImage)))
                CropImage = XmlConvert.ToBoolean(xe.GetAttribute(nameof(CropImage)));
            return this;
        }
        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {

            var rc = new List<ValidateResult>();
            return rc;
        }
    }
}
