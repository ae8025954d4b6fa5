/*
 * Holds the Designer's main-view settings as process-wide static properties with no logic behind
 * them. LanguageModel is a plain pair of a language ID and a display name, set through its primary
 * constructor.
 */
using System.Collections.Specialized;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels
{
    /// <summary>
    /// Language settings for multi-language support in Designer
    /// </summary>
    public class LanguageModel(string id, string name)
    {
        public string LanguageName { get; set; } = name;

        public string LanguageID { get; set; } = id;
    }

    /// <summary>
    ///  Contains Main View settings.
    /// </summary>
    public static class MainSettings
    {
        public static string Language { get; set; }

        public static bool IsAdvancedMode { get; set; }

        public static string ValidationPreviewPath { get; set; }

        /// <summary>
        /// These collections start null and nothing here creates them, so a caller must assign one
        /// before adding items.
        /// </summary>
        public static StringCollection MRU { get; set; }

        public static StringCollection TestDocumentSet { get; set; }

        public static StringCollection TestSuiteFiles { get; set; }

        public static string MainConnectionString { get; set; }
    }
}
