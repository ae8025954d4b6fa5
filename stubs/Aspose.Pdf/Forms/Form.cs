// Stand-in for Aspose.Pdf.Forms: the document's form fields (AcroForm /Fields, read through PDFsharp) and
// the form's kind (AcroForm, or XFA).
using System.Collections;
using Aspose.Pdf.Annotations;
using PdfSharp.Pdf;

namespace Aspose.Pdf.Forms
{
    public enum FormType
    {
        Standard = 0,
        Static = 1,
        Dynamic = 2
    }

    public class Field : WidgetAnnotation
    {
        internal Field(PdfDictionary field)
            : base(field)
        {
        }

        public string PartialName => Field.Elements.GetString("/T");
    }

    public sealed class SignatureField : Field
    {
        internal SignatureField(PdfDictionary field)
            : base(field)
        {
        }

        internal bool IsSigned => Field.Elements.ContainsKey("/V");
    }

    public sealed class Form : IEnumerable<WidgetAnnotation>
    {
        private readonly Document _owner;

        internal Form(Document owner)
        {
            _owner = owner;
        }

        private PdfDictionary AcroForm => _owner.Sharp.Internals.Catalog.Elements.GetDictionary("/AcroForm");

        /// <summary>An AcroForm with XFA counts as dynamic (Aspose tells static from dynamic XFA; PDFsharp cannot).</summary>
        public FormType Type => AcroForm?.Elements.ContainsKey("/XFA") == true ? FormType.Dynamic : FormType.Standard;

        public int Count => Fields().Count;

        internal List<Field> Fields()
        {
            var fields = new List<Field>();
            var array = AcroForm?.Elements.GetArray("/Fields");
            if (array != null)
            {
                for (var i = 0; i < array.Elements.Count; i++)
                {
                    Collect(array.Elements.GetDictionary(i), null, fields);
                }
            }
            return fields;
        }

        private static void Collect(PdfDictionary field, string inheritedType, List<Field> fields)
        {
            if (field == null)
            {
                return;
            }
            var type = field.Elements.GetName("/FT") is { Length: > 0 } ft ? ft : inheritedType;
            var kids = field.Elements.GetArray("/Kids");
            var hasFieldKids = false;
            if (kids != null)
            {
                for (var i = 0; i < kids.Elements.Count; i++)
                {
                    if (kids.Elements.GetDictionary(i) is { } kid && kid.Elements.ContainsKey("/T"))
                    {
                        hasFieldKids = true;
                        Collect(kid, type, fields);
                    }
                }
            }
            if (!hasFieldKids)
            {
                fields.Add(type == "/Sig" ? new SignatureField(field) : new Field(field));
            }
        }

        public IEnumerator<WidgetAnnotation> GetEnumerator() => Fields().Cast<WidgetAnnotation>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
