// Stand-in for Aspose.BarCode: License. There is no valid Aspose licence here, so setting one is refused,
// as the real library refuses a licence it cannot load.
namespace Aspose.BarCode
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException($"Aspose.BarCode stand-in: the licence '{licenseName}' cannot be loaded (no valid Aspose licence).");
        }

        public void SetLicense(Stream licenseStream)
        {
            throw new InvalidOperationException("Aspose.BarCode stand-in: the licence stream cannot be loaded (no valid Aspose licence).");
        }
    }
}
