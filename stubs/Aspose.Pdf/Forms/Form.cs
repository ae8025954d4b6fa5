// Stand-in for Aspose.Pdf.Forms: the document's form and its kind (AcroForm, or XFA), read through PDFsharp.
namespace Aspose.Pdf.Forms
{
    public enum FormType
    {
        Standard = 0,
        Static = 1,
        Dynamic = 2
    }

    public sealed class Form
    {
        private readonly Document _owner;

        internal Form(Document owner)
        {
            _owner = owner;
        }

        /// <summary>An AcroForm with XFA counts as dynamic (Aspose tells static from dynamic XFA; PDFsharp cannot).</summary>
        public FormType Type => _owner.Sharp.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.ContainsKey("/XFA") == true
            ? FormType.Dynamic
            : FormType.Standard;
    }
}
