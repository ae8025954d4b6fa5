/*
 * Settings for the Deskew filter, which holds nothing beyond IsEnabled. Saving is left to the base
 * class, and loading first selects the child element named Deskew from the parent.
 */
using System;
using System.Xml;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters
{
    [Serializable]
    public class Deskew : BaseFilter
    {
        public override XmlElement SaveToXml(XmlDocument xml)
        {


            return base.SaveToXml(xml);
        }

        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(nameof(Deskew));
            base.LoadFromXml(xnThisNode, optional);
            return this;
        }
    }
}
