using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// The metadata of a medium as the metadata inventory readers find it (PDF info and XMP,
    /// Office document properties, image tags), and what metadata cleaning removed from it.
    /// Multi-valued fields are lists: a reader adds each value it finds once.
    /// </summary>
    [Serializable()]
    public class DocumentMetadata
    {
        public List<string> Title { get; set; } = new List<string>();
        public List<string> Author { get; set; } = new List<string>();
        public List<string> Subject { get; set; } = new List<string>();
        public List<string> Keywords { get; set; } = new List<string>();
        public List<string> Creator { get; set; } = new List<string>();
        public List<string> CreatorTool { get; set; } = new List<string>();
        public List<string> Producer { get; set; } = new List<string>();
        public DateTime CreationDate { get; set; }
        public DateTime ModificationDate { get; set; }
        public string Trapped { get; set; }

        public string XmpCreatorTool { get; set; }
        public DateTime? XmpCreateDate { get; set; }
        public DateTime? XmpModifyDate { get; set; }
        public DateTime? XmpMetadataDate { get; set; }
        public string XmpRightWebStatement { get; set; }
        public string DocumentId { get; set; }
        public string InstanceId { get; set; }
        public List<string> TitleDc { get; set; } = new List<string>();
        public List<string> CreatorDc { get; set; } = new List<string>();
        public List<string> DescriptionDc { get; set; } = new List<string>();
        public List<string> SubjectDc { get; set; } = new List<string>();
        public string LanguageDc { get; set; }
        public string FormatDc { get; set; }
        public string AltText { get; set; }

        public int PageCount { get; set; }
        public string Category { get; set; }
        public string LastSavedBy { get; set; }
        public string Comments { get; set; }
        public string Company { get; set; }
        public string Manager { get; set; }
        public Dictionary<string, string> CustomProperties { get; set; } = new Dictionary<string, string>();
        public List<PdfEmbeddedFile> EmbeddedFiles { get; set; } = new List<PdfEmbeddedFile>();
        public List<PdfImageMetadata> Images { get; set; } = new List<PdfImageMetadata>();

        /// <summary>
        /// Set by metadata cleaning: the fields it removed, whether the file changed, and the
        /// SHA-256 of the cleaned file.
        /// </summary>
        public List<string> RemovedFields { get; set; } = new List<string>();
        public bool IsDocumentChanged { get; set; }
        public string HashOut { get; set; }
    }

    /// <summary>
    /// An image of a PDF page (or an image file) with the tags found in it.
    /// </summary>
    [Serializable()]
    public class PdfImageMetadata
    {
        /// <summary>1-based.</summary>
        public int PageNumber { get; set; }
        /// <summary>1-based index in the page's image resources.</summary>
        public int ImageIndex { get; set; }
        public string ImageName { get; set; }
        public string ImageType { get; set; }
        public string ImageDescription { get; set; }
        public string AltText { get; set; }
        public List<MetadataProperty> MetadataProperties { get; set; } = new List<MetadataProperty>();
        /// <summary>Set by metadata cleaning when the image was re-encoded without its tags.</summary>
        public bool IsReplaced { get; set; }
    }

    /// <summary>
    /// One tag of an image: the tag directory (EXIF, XMP, IPTC...), its name and its value.
    /// </summary>
    [Serializable()]
    public class MetadataProperty
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A file embedded in a PDF.
    /// </summary>
    [Serializable()]
    public class PdfEmbeddedFile
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public long FileSize { get; set; }
        public string Description { get; set; }
    }
}
