using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// Barcode symbologies a barcode profile looks for. None is the first entry of a profile's
    /// list and stands for "no type chosen".
    /// </summary>
    public enum BarCodeReadType
    {
        [Description("None")]
        None = 0,
        [Description("Code 39")]
        Code39 = 1,
        [Description("Code 128")]
        Code128 = 2,
        [Description("EAN-13")]
        EAN13 = 3,
        [Description("EAN-8")]
        EAN8 = 4,
        [Description("UPC-A")]
        UPCA = 5,
        [Description("UPC-E")]
        UPCE = 6,
        [Description("Interleaved 2 of 5")]
        Interleaved2of5 = 7,
        [Description("Codabar")]
        Codabar = 8,
        [Description("QR Code")]
        QR = 9,
        [Description("Data Matrix")]
        DataMatrix = 10,
        [Description("PDF417")]
        PDF417 = 11,
        [Description("Aztec")]
        Aztec = 12,
    }
}
