using System;
using System.Xml.Serialization;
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

        [XmlIgnore]
        public ILocator Locator => GetBarcodeLocator?.Invoke(LocatorId);
    }
}
