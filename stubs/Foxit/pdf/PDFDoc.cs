// Stand-in for the Foxit PDF SDK: foxit.pdf documents, pages, metadata and attachments, and
// foxit.pdf.annots. The library is never initialised here (no licence), so a PDFDoc refuses to open,
// as the SDK refuses without Library.Initialize; the other members are never reached.
using foxit.common;

namespace foxit.pdf
{
    public class PDFDoc : IDisposable
    {
        [Flags]
        public enum SaveFlags
        {
            e_SaveFlagNormal = 0,
            e_SaveFlagIncremental = 0x0001,
            e_SaveFlagNoOriginal = 0x0002,
            e_SaveFlagXRefStream = 0x0008,
            e_SaveFlagLinearized = 0x1000,
            e_SaveFlagRemoveRedundantObjects = 0x0010
        }

        public PDFDoc(string path)
        {
            throw Sdk.NotInitialised();
        }

        public ErrorCode Load() => throw Sdk.NotInitialised();

        public ErrorCode Load(byte[] password) => throw Sdk.NotInitialised();

        public int GetPageCount() => throw Sdk.NotInitialised();

        public PDFPage GetPage(int index) => throw Sdk.NotInitialised();

        public bool IsTaggedPDF() => throw Sdk.NotInitialised();

        public bool SaveAs(string filePath, int saveFlags) => throw Sdk.NotInitialised();

        public Progressive StartExtractPages(string filePath, int options, common.Range pageRange, PauseCallback pause) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class PDFPage : IDisposable
    {
        internal PDFPage()
        {
            throw Sdk.NotInitialised();
        }

        public int GetAnnotCount() => throw Sdk.NotInitialised();

        public annots.Annot GetAnnot(int index) => throw Sdk.NotInitialised();

        public bool RemoveAnnot(annots.Annot annot) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class Metadata : IDisposable
    {
        public Metadata(PDFDoc document)
        {
            throw Sdk.NotInitialised();
        }

        public WStringArray GetValues(string key) => throw Sdk.NotInitialised();

        public void SetValues(string key, WStringArray values) => throw Sdk.NotInitialised();

        public WStringArray GetCustomerKeys() => throw Sdk.NotInitialised();

        public bool RemoveCustomerKey(string key) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class FileSpec : IDisposable
    {
        internal FileSpec()
        {
            throw Sdk.NotInitialised();
        }

        public bool IsEmpty() => throw Sdk.NotInitialised();

        public bool IsEmbedded() => throw Sdk.NotInitialised();

        public string GetFileName() => throw Sdk.NotInitialised();

        public bool ExportToFile(string path) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class Attachments : IDisposable
    {
        public Attachments(PDFDoc document, objects.PDFNameTree nameTree)
        {
            throw Sdk.NotInitialised();
        }

        public int GetCount() => throw Sdk.NotInitialised();

        public string GetKey(int index) => throw Sdk.NotInitialised();

        public FileSpec GetEmbeddedFile(string key) => throw Sdk.NotInitialised();

        public bool RemoveAllEmbeddedFiles() => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }
}

namespace foxit.pdf.objects
{
    public class PDFNameTree : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace foxit.pdf.annots
{
    public class Annot : IDisposable
    {
        public enum Type
        {
            e_UnknownType = 0,
            e_Note = 1,
            e_Link = 2,
            e_FreeText = 3,
            e_Line = 4,
            e_Square = 5,
            e_Circle = 6,
            e_Polygon = 7,
            e_PolyLine = 8,
            e_Highlight = 9,
            e_Underline = 10,
            e_Squiggly = 11,
            e_StrikeOut = 12,
            e_Stamp = 13,
            e_Caret = 14,
            e_Ink = 15,
            e_PSInk = 16,
            e_FileAttachment = 17,
            e_Sound = 18,
            e_Movie = 19,
            e_Widget = 20,
            e_Screen = 21,
            e_PrinterMark = 22,
            e_TrapNet = 23,
            e_Watermark = 24,
            e_3D = 25,
            e_Popup = 26,
            e_Redact = 27
        }

        internal Annot()
        {
            throw Sdk.NotInitialised();
        }

        public new Type GetType() => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class FileAttachment : Annot
    {
        public FileAttachment(Annot annot)
        {
        }

        public FileSpec GetFileSpec() => throw Sdk.NotInitialised();
    }

    public class Link : Annot
    {
        public Link(Annot annot)
        {
        }

        public bool RemoveAction() => throw Sdk.NotInitialised();
    }
}
