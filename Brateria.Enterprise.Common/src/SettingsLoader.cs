using System;
using System.Globalization;
using System.Xml;
using Brateria.Enterprise.Common.Exceptions;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Reads the values that the SaveToXml methods write: each value is the inner text of a child
    /// element named after the setting, e.g. &lt;Step&gt;1&lt;/Step&gt;. A missing element (or a
    /// missing parent node) gives the type's default (empty string, 0, false, Guid.Empty,
    /// DateTime.MinValue) when optional is set and throws LoadConfigFileException otherwise. An
    /// empty element gives the default either way. A text that does not parse throws without
    /// optional and gives the default with it.
    /// </summary>
    public static class SettingsLoader
    {
        public static string LoadString(XmlNode node, string name, bool optional)
        {
            XmlNode child = Find(node, name, optional);
            return child == null ? "" : child.InnerText;
        }

        public static int LoadInteger(XmlNode node, string name, bool optional)
        {
            return Load(node, name, optional, 0,
                text => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Booleans are written with bool.ToString, so "True" and "False" (any case) are read.
        /// </summary>
        public static bool LoadBoolean(XmlNode node, string name, bool optional)
        {
            return Load(node, name, optional, false, bool.Parse);
        }

        public static Guid LoadGuid(XmlNode node, string name, bool optional)
        {
            return Load(node, name, optional, Guid.Empty, Guid.Parse);
        }

        public static double LoadDouble(XmlNode node, string name, bool optional)
        {
            return Load(node, name, optional, 0d,
                text => double.Parse(NormalizeDecimal(text), NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        public static float LoadFloat(XmlNode node, string name, bool optional)
        {
            return Load(node, name, optional, 0f,
                text => float.Parse(NormalizeDecimal(text), NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        public static decimal LoadDecimal(XmlNode node, string name, bool optional)
        {
            return Load(node, name, optional, 0m,
                text => decimal.Parse(NormalizeDecimal(text), NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Dates are written as "yyyy-MM-ddTHH:mm:ss"; that form is read without regard to the
        /// current culture.
        /// </summary>
        public static DateTime LoadDateTime(XmlNode node, string name, bool optional)
        {
            return Load(node, name, optional, DateTime.MinValue,
                text => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None));
        }

        private static XmlNode Find(XmlNode node, string name, bool optional)
        {
            XmlNode child = node?.SelectSingleNode(name);
            if (child == null && !optional)
            {
                throw new LoadConfigFileException("Error loading configuration. Field missing or invalid: " + name);
            }

            return child;
        }

        private static T Load<T>(XmlNode node, string name, bool optional, T defaultValue, Func<string, T> parse)
        {
            XmlNode child = Find(node, name, optional);
            string text = child?.InnerText.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return defaultValue;
            }

            try
            {
                return parse(text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                if (optional)
                {
                    return defaultValue;
                }

                throw new LoadConfigFileException("Error loading configuration. Field missing or invalid: " + name);
            }
        }

        /// <summary>
        /// Some SaveToXml methods write numbers with the invariant culture ("2.5"), others with
        /// the current culture, which may give "2,5". ToString writes no group separators, so a
        /// lone comma can only be the decimal separator.
        /// </summary>
        private static string NormalizeDecimal(string text)
        {
            return text.Contains('.') ? text : text.Replace(',', '.');
        }
    }
}
