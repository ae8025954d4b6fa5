using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// The engine a barcode profile runs on, stored as an integer in the configuration.
    /// </summary>
    public enum BarcodeEngineTypes
    {
        [Description("Barcode reader")]
        AsposeBarCodeReader = 0,

        [Description("Advanced barcode reader (ABBYY)")]
        AbbyyReader = 1
    }
}
