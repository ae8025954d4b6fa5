// Stand-in for the Foxit PDF SDK: foxit.common.Library and ErrorCode. There is no Foxit SDK or licence here,
// so Initialize answers e_ErrInvalidLicense, as the SDK does for a serial and key it does not accept.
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
}
