// Stand-in for the Foxit PDF SDK: page content (graphics, text and path objects, marked content), text
// search, fonts, annotations (Square, Redact), redaction and tagging. The library is never initialised here
// (no licence), so no document opens and none of these members is reached; each refuses like the SDK.
using foxit.common;
using foxit.common.fxcrt;

namespace foxit.common
{
    public class Font : IDisposable
    {
        public enum StandardID
        {
            e_StdIDCourier = 0,
            e_StdIDHelvetica = 4,
            e_StdIDTimes = 8
        }

        public enum Charset
        {
            e_CharsetANSI = 0
        }

        public Font(StandardID id) => throw Sdk.NotInitialised();

        public Font(string name, int styles, Charset charset, int weight) => throw Sdk.NotInitialised();

        /// <summary>
        /// Dispose is empty in this stub, here and on every class in this file; in the SDK, Dispose
        /// releases the native object that the wrapper holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Path : IDisposable
    {
        public Path() => throw Sdk.NotInitialised();

        public bool MoveTo(PointF point) => throw Sdk.NotInitialised();

        public bool LineTo(PointF point) => throw Sdk.NotInitialised();

        public bool CloseFigure() => throw Sdk.NotInitialised();

        public bool AppendRect(RectF rect) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class PointF
    {
        public float x;
        public float y;

        public PointF(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }
}

namespace foxit.pdf.objects
{
    public class PDFObject : IDisposable
    {
        internal PDFObject() => throw Sdk.NotInitialised();

        public string GetWideString() => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class PDFDictionary : PDFObject
    {
        public static PDFDictionary Create() => throw Sdk.NotInitialised();

        public PDFObject GetElement(string key) => throw Sdk.NotInitialised();

        public bool HasKey(string key) => throw Sdk.NotInitialised();

        public void SetAtString(string key, string value) => throw Sdk.NotInitialised();
    }
}

namespace foxit.pdf.graphics
{
    public enum FillMode
    {
        e_FillModeNone = 0,
        e_FillModeAlternate = 1,
        e_FillModeWinding = 2
    }

    public class GraphState : IDisposable
    {
        public float line_width;

        public void Dispose()
        {
        }
    }

    public class MarkedContent : IDisposable
    {
        internal MarkedContent() => throw Sdk.NotInitialised();

        public int GetItemCount() => throw Sdk.NotInitialised();

        public int GetItemMCID(int index) => throw Sdk.NotInitialised();

        public pdf.objects.PDFDictionary GetItemPropertyDict(int index) => throw Sdk.NotInitialised();

        public int AddItem(string tagName, pdf.objects.PDFDictionary propertyDict) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class GraphicsObject : IDisposable
    {
        public enum Type
        {
            e_TypeAll = 0,
            e_TypeText = 1,
            e_TypePath = 2,
            e_TypeImage = 3,
            e_TypeShading = 4,
            e_TypeFormXObject = 5
        }

        internal GraphicsObject()
        {
        }

        public new Type GetType() => throw Sdk.NotInitialised();

        public RectF GetRect() => throw Sdk.NotInitialised();

        public TextObject GetTextObject() => throw Sdk.NotInitialised();

        public FormXObject GetFormXObject() => throw Sdk.NotInitialised();

        public MarkedContent GetMarkedContent() => throw Sdk.NotInitialised();

        public bool Transform(Matrix2D matrix, bool needTransformClipPath) => throw Sdk.NotInitialised();

        public bool Transform(Matrix2D matrix) => throw Sdk.NotInitialised();

        public void SetFillColor(uint color) => throw Sdk.NotInitialised();

        public void SetStrokeColor(uint color) => throw Sdk.NotInitialised();

        public GraphState GetGraphState() => throw Sdk.NotInitialised();

        public void SetGraphState(GraphState state) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class FormXObject : GraphicsObject
    {
        internal FormXObject() => throw Sdk.NotInitialised();
    }

    public class TextState : IDisposable
    {
        public enum Mode
        {
            e_ModeFill = 0,
            e_ModeStroke = 1,
            e_ModeFillStroke = 2,
            e_ModeInvisible = 3
        }

        public Mode textmode;
        public float font_size;
        public Font font;

        public void Dispose()
        {
        }
    }

    public class TextObject : GraphicsObject
    {
        internal TextObject() => throw Sdk.NotInitialised();

        public static TextObject Create() => throw Sdk.NotInitialised();

        public string GetText() => throw Sdk.NotInitialised();

        public void SetText(string text) => throw Sdk.NotInitialised();

        public void SetTextState(pdf.PDFPage page, TextState state, bool isItalic, int weight) => throw Sdk.NotInitialised();

        public void SetTextState(pdf.PDFPage page, TextState state) => throw Sdk.NotInitialised();
    }

    public class PathObject : GraphicsObject
    {
        internal PathObject() => throw Sdk.NotInitialised();

        public static PathObject Create() => throw Sdk.NotInitialised();

        public void SetPathData(foxit.common.Path path) => throw Sdk.NotInitialised();

        public void SetFillMode(FillMode mode) => throw Sdk.NotInitialised();

        public void SetStrokeState(bool isStroke) => throw Sdk.NotInitialised();
    }
}

namespace foxit.pdf
{
    public class TextPage : IDisposable
    {
        public enum TextParseFlags
        {
            e_ParseTextNormal = 0,
            e_ParseTextOutputHyphen = 1,
            e_ParseTextUseStreamOrder = 2
        }

        public enum TextOrderFlag
        {
            e_TextStreamOrder = 0,
            e_TextDisplayOrder = 1
        }

        public TextPage(PDFPage page, int flags) => throw Sdk.NotInitialised();

        public int GetCharCount() => throw Sdk.NotInitialised();

        public string GetChars(int start, int count) => throw Sdk.NotInitialised();

        public string GetText(TextOrderFlag flag) => throw Sdk.NotInitialised();

        public int GetTextRectCount(int start, int count) => throw Sdk.NotInitialised();

        public RectF GetTextRect(int index) => throw Sdk.NotInitialised();

        public string GetTextInRect(RectF rect) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class TextSearch : IDisposable
    {
        public TextSearch(TextPage page) => throw Sdk.NotInitialised();

        public bool SetPattern(string pattern, bool isRawText) => throw Sdk.NotInitialised();

        public bool FindNext() => throw Sdk.NotInitialised();

        public RectFArray GetMatchRects() => throw Sdk.NotInitialised();

        public int GetMatchStartCharIndex() => throw Sdk.NotInitialised();

        public int GetMatchEndCharIndex() => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }

    public class Signature : IDisposable
    {
        internal Signature() => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }
}

namespace foxit.pdf.annots
{
    public class BorderInfo
    {
        public float width;
    }

    public class Square : Annot
    {
        /// <summary>
        /// The annotation passed in is ignored, and construction still throws through the base
        /// Annot constructor; the SDK's Square wraps the given annotation as a square one.
        /// </summary>
        public Square(Annot annot)
        {
        }
    }

    public class Redact : Annot
    {
        /// <summary>
        /// As with Square, the argument is ignored and the base Annot constructor throws; the SDK's
        /// Redact wraps the given annotation as a redaction.
        /// </summary>
        public Redact(Annot annot)
        {
        }
    }
}

namespace foxit.addon
{
    public class Redaction : IDisposable
    {
        public Redaction(pdf.PDFDoc document) => throw Sdk.NotInitialised();

        public pdf.annots.Redact MarkRedactAnnot(pdf.PDFPage page, RectFArray rects) => throw Sdk.NotInitialised();

        public bool Apply() => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }
}

namespace foxit.addon.accessibility
{
    public class TaggedPDF : IDisposable
    {
        public TaggedPDF(pdf.PDFDoc document) => throw Sdk.NotInitialised();

        public Progressive StartTagDocument(PauseCallback pause) => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }
}
