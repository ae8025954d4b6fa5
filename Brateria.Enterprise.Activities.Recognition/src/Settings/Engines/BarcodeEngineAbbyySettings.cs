/*
 * Adds a locator id and an ABBYY profile name to the barcode engine settings, written into and
 * read from the same child element the base class uses. The locator object itself is found only
 * through a static event.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// The ABBYY barcode reader. A barcode locator may restrict what it reads; the locator is found
    /// through the static event the document process wires.
    /// </summary>
    [Serializable]
    public class BarcodeEngineAbbyySettings : BarcodeEngineSettings
    {
        public static event Func<Guid, ILocator> GetBarcodeLocator;

        public override BarcodeEngineTypes BarcodeEngineType => BarcodeEngineTypes.AbbyyReader;

        public Guid LocatorId { get; set; }

        /// <summary>
        /// Name of the ABBYY predefined processing profile.
        /// </summary>
        public AbbyyProfiles AbbyyProfile { get; set; }

        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public ILocator BarcodeLocator
        {
            // Null when no handler is subscribed. The setter keeps only the id, and assigning null
            // stores Guid.Empty.
            get => GetBarcodeLocator?.Invoke(LocatorId);
            set => LocatorId = value?.Id ?? Guid.Empty;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = base.SaveToXml(xml);
            var el = xml.CreateElement(nameof(LocatorId));
            el.InnerText = LocatorId.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(AbbyyProfile));
            // The profile is written as its enum name, not as an integer like the engine type.
            el.InnerText = AbbyyProfile.ToString();
            x.AppendChild(el);
            return x;
        }

        public override BarcodeEngineSettings LoadFromXml(XmlNode xn, bool optional)
        {
            // The base reads Types and MaxProcessors from the child element named after this type;
            // the lines below read the same element again.
            base.LoadFromXml(xn, optional);
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            if (xnThisNode != null)
            {
                LocatorId = SettingsLoader.LoadGuid(xnThisNode, nameof(LocatorId), true);
                var profile = SettingsLoader.LoadString(xnThisNode, nameof(AbbyyProfile), true);
                // An empty or missing profile falls back to the enum's default; an unknown name
                // makes Enum.Parse throw.
                AbbyyProfile = string.IsNullOrEmpty(profile) ? default : Enum.Parse<AbbyyProfiles>(profile);
            }
            return this;
        }
    }
}
