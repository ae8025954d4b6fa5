using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// The engine an OCR profile runs on. The value is stored as an integer in the configuration,
    /// so the numbers never change. The callers name each engine by several names.
    /// </summary>
    public enum OcrEngineTypes
    {
        [Description("Advanced OCR (ABBYY)")]
        Abbyy = 0,

        [Description("Existing text only")]
        ExistingText = 1
    }
}
