// Stand-in for the Foxit PDF SDK: plain value types of foxit.common and foxit.common.fxcrt (RectF, RectFArray,
// Matrix2D, DateTime, Rotation), which hold values without the engine.
namespace foxit.common.fxcrt
{
    public class RectF
    {
        /// <summary>
        /// Dispose does nothing here, because the items are managed objects in a list; in the SDK
        /// this array wraps native memory, and Dispose frees it.
        /// </summary>
        public float left;
        public float bottom;
        public float right;
        public float top;

        public RectF()
        {
        }

        public RectF(float left, float bottom, float right, float top)
        {
            this.left = left;
            this.bottom = bottom;
            this.right = right;
            this.top = top;
        }

        public float Width() => right - left;

        public float Height() => top - bottom;
    }

    public class Matrix2D
    {
        public float a, b, c, d, e, f;

        public Matrix2D(float a, float b, float c, float d, float e, float f)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.d = d;
            this.e = e;
            this.f = f;
        }
    }

    public class RectFArray : IDisposable
    {
        private readonly List<RectF> _items = new();

        public void Add(RectF rect) => _items.Add(rect);

        public int GetSize() => _items.Count;

        public RectF GetAt(int index) => _items[index];

        public void InsertAt(int index, RectFArray other) => _items.InsertRange(index, other._items);

        public void Dispose()
        {
        }
    }
}

namespace foxit.common
{
    public class DateTime
    {
        public ushort year;
        public ushort month;
        public ushort day;
        public ushort hour;
        public ushort minute;
        public ushort second;
        public ushort milliseconds;
        public short utc_hour_offset;
        public ushort utc_minute_offset;
    }

    public enum Rotation
    {
        e_Rotation0 = 0,
        e_Rotation90 = 1,
        e_Rotation180 = 2,
        e_Rotation270 = 3,
        e_RotationUnknown = 4
    }
}

