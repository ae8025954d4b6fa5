// Stand-in for Aspose.Pdf.Facades: PdfFileSignature.ContainsSignature, read from the form's signature fields.
namespace Aspose.Pdf.Facades
{
    public sealed class PdfFileSignature : IDisposable
    {
        private Document _document;

        public void BindPdf(string inputFile)
        {
            _document?.Dispose();
            _document = new Document(inputFile);
        }

        /// <summary>True when a signature field holds a signature value.</summary>
        public bool ContainsSignature()
        {
            return _document.Form.Fields().OfType<Forms.SignatureField>().Any(f => f.IsSigned);
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            _document?.Dispose();
            _document = null;
        }
    }
}
