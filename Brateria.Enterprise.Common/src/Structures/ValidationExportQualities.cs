namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Quality of the page images a recognition writes for validation. The zone locators store it
    /// as an integer; the numbers are those of ValidationExportQuality.
    /// </summary>
    public enum ValidationExportQualities
    {
        High = 0,
        Normal = 1,
        Low = 2
    }
}
