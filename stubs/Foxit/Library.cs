// Stand-in for the Foxit PDF SDK: foxit.common.Library, ErrorCode, PDFException and the plain value
// types. There is no Foxit SDK or licence here, so Initialize answers e_ErrInvalidLicense, as the SDK does
// for a serial and key it does not accept, and every document object refuses to open (see Sdk).
namespace foxit
{
    public class PDFException : Exception
    {
        private readonly common.ErrorCode _code;

        public PDFException(common.ErrorCode code, string message)
            : base(message)
        {
            _code = code;
        }

        public common.ErrorCode GetErrorCode() => _code;
    }

    internal static class Sdk
    {
        /// <summary>What every Foxit object does here: the library was never initialised with a valid licence.</summary>
        public static PDFException NotInitialised() =>
            new(common.ErrorCode.e_ErrInvalidLicense, "Foxit PDF SDK stand-in: the library is not initialised (no valid Foxit licence).");
    }
}

namespace foxit.common
{
    public enum ErrorCode
    {
        e_ErrSuccess = 0,
        e_ErrInvalidLicense = 7
    }

    public class Library
    {
        public static ErrorCode Initialize(string sn, string key)
        {
            return ErrorCode.e_ErrInvalidLicense;
        }

        public static void Release()
        {
        }
    }

    public class WStringArray : IDisposable
    {
        private readonly List<string> _items = new();

        public void Add(string value) => _items.Add(value);

        public uint GetSize() => (uint)_items.Count;

        public string GetAt(uint index) => _items[(int)index];

        public void Dispose()
        {
        }
    }

    /// <summary>A set of page index ranges; empty means all pages.</summary>
    public class Range : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class PauseCallback
    {
    }

    public class Progressive : IDisposable
    {
        public enum State
        {
            e_Error = 0,
            e_ToBeContinued = 1,
            e_Finished = 2
        }

        internal Progressive()
        {
            throw Sdk.NotInitialised();
        }

        public State Continue() => throw Sdk.NotInitialised();

        public int GetRateOfProgress() => throw Sdk.NotInitialised();

        public void Dispose()
        {
        }
    }
}
