// Stand-in for Aspose.Imaging: the licence class. This stand-in has no licensing: SetLicense refuses, as the real library
// does without a valid licence.
namespace Aspose.Imaging
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Aspose.Imaging stand-in: SetLicense refused, no licence can be applied to this stand-in.");
        }
    }
}
