using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Activities.Extraction;

/// <summary>
/// Configuration und Utilities für Parallel Processing im BaseTextReader
/// </summary>
public static class ParallelProcessingConfig
{
    /// <summary>
    /// Konfigurationseinstellungen für Parallel Processing
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Minimale Anzahl an Patterns für parallele Verarbeitung
        /// </summary>
        public static int MinPatternsForParallel { get; set; } = 3;
        
        /// <summary>
        /// Minimale Anzahl an DictionaryItems für parallele Suche
        /// </summary>
        public static int MinDictionaryItemsForParallel { get; set; } = 50;
        
        /// <summary>
        /// Maximale Parallelität (0 = automatisch basierend auf CPU-Kernen)
        /// </summary>
        public static int MaxDegreeOfParallelism { get; set; } = 0;
        
        /// <summary>
        /// Aktiviert/deaktiviert parallele Verarbeitung global
        /// </summary>
        public static bool EnableParallelProcessing { get; set; } = true;
        
        /// <summary>
        /// Maximale Anzahl kompilierter Regex-Objekte im Cache
        /// </summary>
        public static int MaxRegexCacheSize { get; set; } = 1000;
        
        /// <summary>
        /// Maximale Anzahl Text-Processing-Ergebnisse im Cache
        /// </summary>
        public static int MaxTextCacheSize { get; set; } = 5000;
    }
    
    /// <summary>
    /// Erstellt ParallelOptions basierend auf der aktuellen Konfiguration
    /// </summary>
    /// <returns>Konfigurierte ParallelOptions</returns>
    public static ParallelOptions GetParallelOptions()
    {
        // A new ParallelOptions starts with MaxDegreeOfParallelism -1, which sets no limit.
        var options = new ParallelOptions();
        
        // Only a positive setting is copied, so zero or a negative value leaves the default
        // unchanged.
        if (Settings.MaxDegreeOfParallelism > 0)
        {
            options.MaxDegreeOfParallelism = Settings.MaxDegreeOfParallelism;
        }
        
        return options;
    }
    
    /// <summary>
    /// Prüft ob parallele Verarbeitung basierend auf der Konfiguration verwendet werden sollte
    /// </summary>
    /// <param name="patternCount">Anzahl der Patterns</param>
    /// <param name="stopOnFirst">Flag ob erste Übereinstimmung gestoppt werden soll</param>
    /// <returns>True wenn paralleles Processing verwendet werden soll</returns>
    public static bool ShouldUseParallelProcessing(int patternCount, bool stopOnFirst)
    {
        // Stop-on-first always runs sequentially, because parallel patterns finish in no fixed
        // order and no match could count as first. With the defaults, three or more enabled
        // patterns run in parallel and two run sequentially.
        return Settings.EnableParallelProcessing && 
               !stopOnFirst && 
               patternCount >= Settings.MinPatternsForParallel;
    }
    
    /// <summary>
    /// Prüft ob parallele Dictionary-Suche basierend auf der Konfiguration verwendet werden sollte
    /// </summary>
    /// <param name="dictionaryItemCount">Anzahl der Dictionary-Items</param>
    /// <returns>True wenn parallele Suche verwendet werden soll</returns>
    public static bool ShouldUseParallelDictionarySearch(int dictionaryItemCount)
    {
        // With the default threshold, 50 or more items are searched in parallel. All settings are
        // static, so a change applies to every caller in the process.
        return Settings.EnableParallelProcessing && 
               dictionaryItemCount >= Settings.MinDictionaryItemsForParallel;
    }
}
