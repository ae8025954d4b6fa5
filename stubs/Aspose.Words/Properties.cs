// Stand-in for Aspose.Words: built-in and custom document properties, read and written through DocumentFormat.OpenXml
// (core, extended and custom property parts of the package).
using AsposeStandIn;

namespace Aspose.Words.Properties
{
    public class DocumentProperty
    {
        internal DocumentProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        /// <summary>
        /// The value is fixed when the property is made here. Aspose.Words lets it be set.
        /// </summary>
        public object Value { get; }

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }

    public class BuiltInDocumentProperties
    {
        private readonly OfficeProperties _p;

        internal BuiltInDocumentProperties(OfficeProperties p)
        {
            _p = p;
        }

        public string Title { get => _p.Title; set => _p.Title = value; }
        public string Subject { get => _p.Subject; set => _p.Subject = value; }
        public string Author { get => _p.Author; set => _p.Author = value; }
        public string Keywords { get => _p.Keywords; set => _p.Keywords = value; }
        public string Comments { get => _p.Comments; set => _p.Comments = value; }
        public string Category { get => _p.Category; set => _p.Category = value; }
        public string Company { get => _p.Company; set => _p.Company = value; }
        public string Manager { get => _p.Manager; set => _p.Manager = value; }
        public string LastSavedBy { get => _p.LastSavedBy; set => _p.LastSavedBy = value; }
        public DateTime CreatedTime { get => _p.CreatedTime; set => _p.CreatedTime = value; }
        public DateTime LastSavedTime { get => _p.LastSavedTime; set => _p.LastSavedTime = value; }
        public object[] TitlesOfParts { get => _p.TitlesOfParts; set => _p.TitlesOfParts = value?.Select(v => v?.ToString()).ToArray(); }

        public DocumentProperty this[string name]
        {
            get
            {
                // The name must match a property of this class exactly, case included. Built-in
                // names that this class lacks, such as Pages, give null here, unlike Aspose.Words.
                var prop = typeof(BuiltInDocumentProperties).GetProperty(name);
                return prop == null ? null : new DocumentProperty(name, prop.GetValue(this));
            }
        }
    }

    public class CustomDocumentProperties : IEnumerable<DocumentProperty>
    {
        private readonly OfficeProperties _p;

        internal CustomDocumentProperties(OfficeProperties p)
        {
            _p = p;
        }

        public int Count => _p.CustomProperties.Count;

        public DocumentProperty this[string name] => _p.CustomProperties.Where(kv => kv.Key == name).Select(kv => new DocumentProperty(kv.Key, kv.Value)).FirstOrDefault();

        public DocumentProperty Add(string name, string value)
        {
            _p.SetCustom(name, value);
            return this[name];
        }

        public void Remove(string name) => _p.RemoveCustom(name);

        public void Clear() => _p.ClearCustom();

        public IEnumerator<DocumentProperty> GetEnumerator() => _p.CustomProperties.Select(kv => new DocumentProperty(kv.Key, kv.Value)).ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
