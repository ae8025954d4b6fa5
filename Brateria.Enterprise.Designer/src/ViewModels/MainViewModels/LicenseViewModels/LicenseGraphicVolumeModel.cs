/*
 * Holds one chart data point: a license type label, a period label and a volume count, all set by
 * the constructor and still settable afterwards.
 */
namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels
{
    public class LicenseGraphicVolumeModel
    {
        public LicenseGraphicVolumeModel(string licenseType, string Period, int volume)
        {
            LicenseType = licenseType;
            this.Period = Period;
            Volume = volume;
        }
        public string LicenseType { get; set; }
        public string Period { get; set; }
        public int Volume { get; set; }
    }
}
