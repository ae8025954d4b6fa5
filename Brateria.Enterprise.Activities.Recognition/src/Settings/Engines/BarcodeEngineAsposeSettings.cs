using System;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// The barcode reader that reads barcodes from page images without ABBYY.
    /// </summary>
    [Serializable]
    public class BarcodeEngineAsposeSettings : BarcodeEngineSettings
    {
        public override BarcodeEngineTypes BarcodeEngineType => BarcodeEngineTypes.AsposeBarCodeReader;
    }
}
