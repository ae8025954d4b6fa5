/*
 * Applies one license file, named Aspose.Total.NET.lic, to each of the nine Aspose libraries used
 * for conversion.
 */
using Aspose.BarCode;
using System.Text;
namespace Brateria.Enterprise.Activities.FileConverter
{
    public class LicenseHandler
    {
        public void LoadAsposeLicenses()
        {
            // Registers the code-page encodings with the runtime first, so that legacy encodings
            // can be resolved by name or number once the libraries start working.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            new Aspose.Words.License().SetLicense("Aspose.Total.NET.lic");
            new Aspose.BarCode.License().SetLicense("Aspose.Total.NET.lic");
            new Aspose.Pdf.License().SetLicense("Aspose.Total.NET.lic");
            new Aspose.Imaging.License().SetLicense("Aspose.Total.NET.lic");
            new Aspose.Cells.License().SetLicense("Aspose.Total.NET.lic");
            new Aspose.Slides.License().SetLicense("Aspose.Total.NET.lic");
            new Aspose.Email.License().SetLicense("Aspose.Total.NET.lic");
            new Aspose.CAD.License().SetLicense("Aspose.Total.NET.lic");
            new Aspose.Html.License().SetLicense("Aspose.Total.NET.lic");
        }
    }
}
