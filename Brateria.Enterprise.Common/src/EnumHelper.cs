/*
 * Extension and generic helpers that turn enum members into display text: a member's
 * DescriptionAttribute text when it has one, otherwise its name.
 */
using System.ComponentModel;
using System.Reflection;

namespace Brateria.Enterprise.Common
{
    public static class EnumHelper
    {
        public static string Description(this Enum eValue)
        {
            // Looks up the field named by ToString, which requires a single named member. A
            // combined flags value or an undefined number names no field, so GetField returns
            // null.
            var list = eValue.GetType().GetField(eValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            return list.Any() ? (list.First() as DescriptionAttribute).Description : eValue.ToString();
        }

        public static IEnumerable<KeyValuePair<string, string>> GetAllValuesAndDescriptions<TEnum>()
               where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            // The struct constraints still admit non-enum types such as int, so the enum check has
            // to happen at run time.
            if (typeof(TEnum).IsEnum == false)
                throw new ArgumentException("TEnum must be an Enumeration type");

            return Enum.GetValues(typeof(TEnum)).Cast<Enum>().Select(e => new KeyValuePair<string, string>(e.ToString(), e.Description()));
        }

        public static IEnumerable<KeyValuePair<string, string>> GetAllValuesAndDescriptions<TEnum>(List<Enum> ignore)
               where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            if (typeof(TEnum).IsEnum == false)
                throw new ArgumentException("TEnum must be an Enumeration type");

            // Contains compares boxed values, so an ignored entry matches only a member with the
            // same enum type and value. The query is lazy, so the ignore list is read when the
            // result is enumerated.
            return Enum.GetValues(typeof(TEnum)).Cast<Enum>().Where(e => !ignore.Contains(e)).Select(e => new KeyValuePair<string, string>(e.ToString(), e.Description()));
        }

        public static IEnumerable<string> GetAllValues<TEnum>()
               where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            if (typeof(TEnum).IsEnum == false)
                throw new ArgumentException("TEnum must be an Enumeration type");

            return Enum.GetValues(typeof(TEnum)).Cast<Enum>().Select(e => e.ToString());
        }
    }
}
