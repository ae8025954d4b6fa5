// Stand-in for Aspose.Cells: the licence class. This stand-in has no licensing: SetLicense refuses, as the real library
// does without a valid licence.
namespace Aspose.Cells
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Aspose.Cells stand-in: SetLicense refused, no licence can be applied to this stand-in.");
        }
    }
}
