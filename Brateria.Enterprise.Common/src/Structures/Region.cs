/*
 * Holds a rectangular search area, a page-selection string with its step, and a row limit for Xls
 * input. SaveToXml writes each value as a child of a new Region element. LoadFromXml reads the
 * same child names back through SettingsLoader, so the names in both methods must keep matching.
 * Validate ignores the geometry and checks only that SearchablePages is non-blank and that
 * ProcessPagesGenerator accepts it with Step.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class Region
    {
        public Region()
        {
            // The defaults give a 100 by 100 area at 0,0, the page string "1-N" and step 1, while
            // XlsMaxRowCount stays 0.
            Width = 100;
            Height = 100;
            SearchablePages = "1-N";
            Step = 1;
        }

        public string SearchablePages { get; set; }
        public int Step { get; set; }
        public double LocX { get; set; }
        public double LocY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int XlsMaxRowCount { get; set; }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            // Children are written in the order LocX, LocY, Width, Height, Step, XlsMaxRowCount,
            // SearchablePages, and the numbers are formatted with the current culture.
            XmlElement element = xml.CreateElement("Region");

            XmlElement x = xml.CreateElement("LocX");
            x.InnerText = LocX.ToString();
            element.AppendChild(x);

            x = xml.CreateElement("LocY");
            x.InnerText = LocY.ToString();
            element.AppendChild(x);

            x = xml.CreateElement("Width");
            x.InnerText = Width.ToString();
            element.AppendChild(x);


            x = xml.CreateElement("Height");
            x.InnerText = Height.ToString();
            element.AppendChild(x);

            x = xml.CreateElement("Step");
            x.InnerText = Step.ToString();
            element.AppendChild(x);

            x = xml.CreateElement("XlsMaxRowCount");
            x.InnerText = XlsMaxRowCount.ToString();
            element.AppendChild(x);

            x = xml.CreateElement("SearchablePages");
            x.InnerText = SearchablePages;
            element.AppendChild(x);

            return element;
        }

        public Region LoadFromXml(XmlNode xn, bool optional)
        {
            // xn must be the parent of a Region element, not the element itself. The values are
            // overwritten on this instance, which is then returned, so the call can follow new
            // Region() directly.
            var node = xn.SelectSingleNode("Region");
            LocX = SettingsLoader.LoadDouble(node, "LocX", optional);
            LocY = SettingsLoader.LoadDouble(node, "LocY", optional);
            Width = SettingsLoader.LoadDouble(node, "Width", optional);
            Height = SettingsLoader.LoadDouble(node, "Height", optional);
            Step = SettingsLoader.LoadInteger(node, "Step", optional);
            XlsMaxRowCount = SettingsLoader.LoadInteger(node, "XlsMaxRowCount", optional);
            SearchablePages = SettingsLoader.LoadString(node, "SearchablePages", optional);
            return this;
        }

        public List<ValidateResult> Validate()
        {
            var list = new List<ValidateResult>();

            // The blank check does not return early, so the generator below still runs on a blank
            // string and may add a second message.
            if (string.IsNullOrWhiteSpace(SearchablePages))
            {
                list.Add(new ValidateResult("Searchable pages string can not be empty"));
            }
            try
            {
                // Generates pages for a sample count of 10 only to learn whether it throws. The
                // result is discarded, and an exception of any type counts as invalid.
                ProcessPagesGenerator.GenerateProcessPages(SearchablePages, 10, Step);
            }
            catch (Exception)
            {
                list.Add(new ValidateResult("Searchable pages string is not valid"));
            }
            return list;
        }

    }
}
