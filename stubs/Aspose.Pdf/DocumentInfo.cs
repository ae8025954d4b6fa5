// Stand-in for Aspose.Pdf: DocumentInfo, the document information dictionary, kept by PDFsharp.
using System.Globalization;
using PdfSharp.Pdf;

namespace Aspose.Pdf
{
    public sealed class DocumentInfo
    {
        private readonly Document _owner;

        internal DocumentInfo(Document owner)
        {
            _owner = owner;
        }

        private PdfDictionary.DictionaryElements Elements => _owner.Sharp.Info.Elements;

        public string Title { get => this["Title"]; set => this["Title"] = value; }
        public string Author { get => this["Author"]; set => this["Author"] = value; }
        public string Subject { get => this["Subject"]; set => this["Subject"] = value; }
        public string Keywords { get => this["Keywords"]; set => this["Keywords"] = value; }
        public string Creator { get => this["Creator"]; set => this["Creator"] = value; }
        public string Producer { get => this["Producer"]; set => this["Producer"] = value; }
        public string Trapped { get => this["Trapped"]; set => this["Trapped"] = value; }

        public DateTime CreationDate { get => GetDate("CreationDate"); set => SetDate("CreationDate", value); }
        public DateTime ModDate { get => GetDate("ModDate"); set => SetDate("ModDate", value); }

        /// <summary>The keys without their leading slash, as Aspose gives them.</summary>
        public ICollection<string> Keys => Elements.Keys.Select(k => k.TrimStart('/')).ToList();

        public string this[string key]
        {
            get
            {
                var item = Elements["/" + key];
                return item switch
                {
                    null => null,
                    PdfString s => s.Value,
                    PdfName n => n.Value.TrimStart('/'),
                    _ => item.ToString()
                };
            }
            set
            {
                if (value == null)
                {
                    Elements.Remove("/" + key);
                }
                else if (key == "Trapped")
                {
                    Elements["/Trapped"] = new PdfName("/" + value.TrimStart('/'));
                }
                else
                {
                    Elements.SetString("/" + key, value);
                }
                _owner.Changed();
            }
        }

        public bool Remove(string key)
        {
            var removed = Elements.Remove("/" + key);
            _owner.Changed();
            return removed;
        }

        public void Clear()
        {
            foreach (var key in Elements.Keys.ToList())
            {
                Elements.Remove(key);
            }
            _owner.Changed();
        }

        private DateTime GetDate(string key)
        {
            var text = this[key];
            if (string.IsNullOrEmpty(text))
            {
                return DateTime.MinValue;
            }
            // PDF dates: D:YYYYMMDDHHmmSS with an optional zone such as +01'00' or Z.
            var s = text.StartsWith("D:") ? text.Substring(2) : text;
            var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
            var formats = new[] { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy" };
            if (!DateTime.TryParseExact(digits, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                throw new FormatException($"'{text}' is not a PDF date.");
            }
            return date;
        }

        private void SetDate(string key, DateTime value)
        {
            this[key] = "D:" + value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }
}
