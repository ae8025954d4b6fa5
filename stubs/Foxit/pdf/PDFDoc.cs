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

        public objects.PDFDictionary GetCatalog() => throw Sdk.NotInitialised();

        public int GetSignatureCount() => throw Sdk.NotInitialised();

        public Signature GetSignature(int index) => throw Sdk.NotInitialised();

        public bool RemoveSignature(Signature signature) => throw Sdk.NotInitialised();

        public Progressive StartEmbedAllFonts(PauseCallback pause) => throw Sdk.NotInitialised();

        public Progressive StartExtractPages(string filePath, int options, common.Range pageRange, PauseCallback pause) => throw Sdk.NotInitialised();

        /// <summary>
        /// Dispose does nothing in this stub, here and on every class in this file; in the SDK,
        /// Dispose releases the native document or object behind the wrapper.
        /// </summary>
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

        public enum BoxType
        {
            e_MediaBox = 0,
            e_CropBox = 1,
            e_TrimBox = 2,
            e_ArtBox = 3,
            e_BleedBox = 4
        }

        public enum ParseFlags
        {
            e_ParsePageNormal = 0,
            e_ParsePageTextOnly = 1
        }

        public int GetIndex() => throw Sdk.NotInitialised();

        public float GetWidth() => throw Sdk.NotInitialised();

        public float GetHeight() => throw Sdk.NotInitialised();

        public Rotation GetRotation() => throw Sdk.NotInitialised();

        public foxit.common.fxcrt.RectF GetBox(BoxType type) => throw Sdk.NotInitialised();

        public Progressive StartParse(int flags, PauseCallback pause, bool isReparse) => throw Sdk.NotInitialised();

        public bool GenerateContent() => throw Sdk.NotInitialised();

        public IntPtr GetFirstGraphicsObjectPosition(graphics.GraphicsObject.Type type) => throw Sdk.NotInitialised();

        public IntPtr GetNextGraphicsObjectPosition(IntPtr position, graphics.GraphicsObject.Type type) => throw Sdk.NotInitialised();

        public IntPtr GetLastGraphicsObjectPosition(graphics.GraphicsObject.Type type) => throw Sdk.NotInitialised();

        public graphics.GraphicsObject GetGraphicsObject(IntPtr position) => throw Sdk.NotInitialised();

        public IntPtr GetGraphicsObjectPosition(graphics.GraphicsObject graphicsObject) => throw Sdk.NotInitialised();

        public graphics.GraphicsObject GetGraphicsObjectAtRectangle(foxit.common.fxcrt.RectF rect, graphics.GraphicsObject.Type type) => throw Sdk.NotInitialised();

        public IntPtr InsertGraphicsObject(IntPtr positionInsertAfter, graphics.GraphicsObject graphicsObject) => throw Sdk.NotInitialised();

        public bool RemoveGraphicsObject(graphics.GraphicsObject graphicsObject) => throw Sdk.NotInitialised();

        public annots.Annot AddAnnot(annots.Annot.Type type, foxit.common.fxcrt.RectF rect) => throw Sdk.NotInitialised();

        public bool FlattenAnnot(annots.Annot annot) => throw Sdk.NotInitialised();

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

        public bool IsEmpty() => throw Sdk.NotInitialised();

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

        [Flags]
        public enum Flags
        {
            e_FlagInvisible = 0x0001,
            e_FlagHidden = 0x0002,
            e_FlagPrint = 0x0004,
            e_FlagNoZoom = 0x0008,
            e_FlagNoRotate = 0x0010,
            e_FlagNoView = 0x0020,
            e_FlagReadOnly = 0x0040,
            e_FlagLocked = 0x0080,
            e_FlagToggleNoView = 0x0100,
            e_FlagLockedContents = 0x0200
        }

        public new Type GetType() => throw Sdk.NotInitialised();

        public foxit.common.fxcrt.RectF GetRect() => throw Sdk.NotInitialised();

        public void SetFlags(int flags) => throw Sdk.NotInitialised();

        public void SetBorderColor(int color) => throw Sdk.NotInitialised();

        public void SetFillColor(int color) => throw Sdk.NotInitialised();

        public void SetApplyFillColor(int color) => throw Sdk.NotInitialised();

        public bool SetBorderInfo(BorderInfo borderInfo) => throw Sdk.NotInitialised();

        public void SetUniqueID(string id) => throw Sdk.NotInitialised();

        public void SetCreationDateTime(foxit.common.DateTime dateTime) => throw Sdk.NotInitialised();

        public void SetModifiedDateTime(foxit.common.DateTime dateTime) => throw Sdk.NotInitialised();

        public bool ResetAppearanceStream() => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class FileAttachment : Annot
    {
        /// <summary>
        /// The annotation passed in is ignored, and construction still throws through the base
        /// Annot constructor; the SDK's FileAttachment wraps the given annotation.
        /// </summary>
        public FileAttachment(Annot annot)
        {
        }

        public FileSpec GetFileSpec() => throw Sdk.NotInitialised();
    }

    public class Link : Annot
    {
        /// <summary>
        /// As with FileAttachment, the argument is ignored and the base Annot constructor throws;
        /// the SDK's Link wraps the given annotation as a link.
        /// </summary>
        public Link(Annot annot)
        {
        }

        public bool RemoveAction() => throw Sdk.NotInitialised();
    }
}
