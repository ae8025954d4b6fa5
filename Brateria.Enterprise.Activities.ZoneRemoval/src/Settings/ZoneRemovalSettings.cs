/*
 * Holds the zone removal options (mode, parallelism, border, fill and text colours, and a
 * refusal-ground prefix) and round-trips them through XML. SaveToXml writes the base profile
 * fields and then one child element per option. LoadFromXml reads the base fields and then the
 * same element names back into this instance. Any option added later must be written in SaveToXml
 * and read in LoadFromXml under the same element name, or it will not survive a round trip.
 */
using System;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Settings
{
    /// <summary>
    /// Saved as XML elements under the type's full name. Enums are stored as integers, so
    /// renumbering enum members changes the meaning of saved profiles.
    /// </summary>
    [Serializable]
    public class ZoneRemovalSettings : SettingsProfile
    {
        /// <summary>
        /// Derived from FillColor on every read and never saved. Red sits in bits 0–7, green in
        /// 8–15, blue in 16–23. Orange is 51·65536 + 153·256 + 255 = 3381759, and Grey is 12566463.
        /// None gives -1, and an unmapped value throws on read.
        /// </summary>
        [ConfigurationHelp("Runtime ABBYY numeric colour value derived from FillColor. Configure FillColor instead.")]
        public int AbbyyRemovalColor => FillColor switch
        {
            ZoneRemovalColors.Black => 0,
            ZoneRemovalColors.Blue => (255 << 16),
            ZoneRemovalColors.Green => (255 << 8),
            ZoneRemovalColors.Grey => (191 << 16) + (191 << 8) + 191,
            ZoneRemovalColors.Orange => (51 << 16) + (153 << 8) + 255,
            ZoneRemovalColors.Red => 255,
            ZoneRemovalColors.White => (255 << 16) + (255 << 8) + 255,
            ZoneRemovalColors.Yellow => (255 << 8) + 255,
            ZoneRemovalColors.DarkGrey => (166 << 16) + (165 << 8) + 165,
            ZoneRemovalColors.None => -1,
            _ => throw new Exception("Unhandled zoneremoval fill color: " + FillColor)
        };
        [ConfigurationHelp("Selects annotation-only legacy processing, legacy/test redaction, marking only, or the current full-redaction implementation.")]
        public ZoneRemovalModes ZoneRemovalMode { get; set; }

        /// <summary>
        /// No range check is made here, so zero or negative values are saved and loaded exactly as
        /// given.
        /// </summary>
        [ConfigurationHelp("Maximum number of documents processed in parallel during zone removal.")]
        public int MaxDegreeOfParallelism { get; set; }
        [ConfigurationHelp("Colour used for the border of marked or redacted zones. Use None for no border.")]
        public ZoneRemovalColors BorderColor { get; set; }

        [ConfigurationHelp("Colour used to fill marked or redacted zones. Use None only for modes that do not need an opaque redaction fill.")]
        public ZoneRemovalColors FillColor { get; set; }

        [ConfigurationHelp("Colour used for refusal-ground text rendered in a redacted zone.")]
        public ZoneRemovalColors TextColor { get; set; }

        /// <summary>
        /// Saved as plain element text, unlike the other options, which are written as numbers.
        /// </summary>
        [ConfigurationHelp("Optional prefix placed in PDF-tag alternate text before the refusal ground, followed by a space.")]
        public string RefusalGroundPrefix { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element takes the runtime type's full name, so a subclass saves under its
            // own name rather than this class's name.
            var xnMain = xml.CreateElement(GetType().FullName);
            // The element returned by SaveBaseToXml replaces xnMain, so the option elements below
            // are appended to whatever node the base method hands back.
            xnMain = SaveBaseToXml(xml, xnMain);

            var xn = xml.CreateElement("BorderColor");
            xn.InnerText = ((int)BorderColor).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("FillColor");
            xn.InnerText = ((int)FillColor).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("TextColor");
            xn.InnerText = ((int)TextColor).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ZoneRemovalMode");
            xn.InnerText = ((int)ZoneRemovalMode).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("MaxDegreeOfParallelism");
            xn.InnerText = MaxDegreeOfParallelism.ToString();
            xnMain.AppendChild(xn);

            // The prefix is written unchanged, with no trimming and no added space.
            xn = xml.CreateElement("RefusalGroundPrefix");
            xn.InnerText = RefusalGroundPrefix;
            xnMain.AppendChild(xn);

            

            // XmlDocument.CreateElement makes a node that is not yet attached, so the caller must
            // append the returned element to the document.
            return xnMain;
        }

        /// <summary>
        /// Casts do not check for defined enum values, so an unknown number loads silently and may
        /// throw later in AbbyyRemovalColor.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base profile fields are loaded before this type's own fields.
            base.LoadBaseToXml(xnMain);

            // The fields are read in a different order from the one used in SaveToXml. Each field
            // is looked up by its element name, so the two methods only have to agree on the
            // names.
            MaxDegreeOfParallelism = SettingsLoader.LoadInteger(xnMain, "MaxDegreeOfParallelism", optional);
            BorderColor = (ZoneRemovalColors)SettingsLoader.LoadInteger(xnMain, "BorderColor", optional);
            FillColor = (ZoneRemovalColors)SettingsLoader.LoadInteger(xnMain, "FillColor", optional);
            TextColor = (ZoneRemovalColors)SettingsLoader.LoadInteger(xnMain, "TextColor", optional);
            ZoneRemovalMode = (ZoneRemovalModes)SettingsLoader.LoadInteger(xnMain, "ZoneRemovalMode", optional);
            // The prefix is loaded as text, so it is not cast to an enum like the colour and mode
            // fields.
            RefusalGroundPrefix = SettingsLoader.LoadString(xnMain, "RefusalGroundPrefix", optional);

            // This instance is filled in and returned, so loading overwrites its current values
            // instead of creating a new profile.
            return this;
        }
    }
}
