using System.Collections.Concurrent;

namespace Brateria.Enterprise.Activities.Extraction;

/// <summary>
/// Monitoring und Debugging Utilities für Parallel Processing
/// </summary>
public static class ParallelProcessingMonitor
{
    /// <summary>
    /// Each entry maps an operation name to its call count and summed milliseconds. Entries are
    /// created with a count of one, so the average never divides by zero.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Count, long TotalMs)> _performanceStats = new();
    
    /// <summary>
    /// Zeichnet Performance-Metriken für parallele Operationen auf
    /// </summary>
    /// <param name="operation">Name der Operation</param>
    /// <param name="milliseconds">Ausführungszeit in Millisekunden</param>
    public static void RecordProcessingTime(string operation, long milliseconds)
    {
        // The first call for an operation stores (1, ms), and later calls add one and the time.
        // For example, 40 ms then 60 ms gives (2, 100).
        _performanceStats.AddOrUpdate(operation, (1, milliseconds), 
            (key, value) => (value.Count + 1, value.TotalMs + milliseconds));
    }
    
    /// <summary>
    /// Gibt aggregierte Performance-Statistiken zurück
    /// </summary>
    /// <returns>Dictionary mit Statistiken pro Operation</returns>
    public static Dictionary<string, (long count, long totalMs, double averageMs)> GetStatistics()
    {
        // For example, (2, 100) gives an average of 50.0.
        return _performanceStats.ToDictionary(
            kvp => kvp.Key,
            kvp => (kvp.Value.Count, kvp.Value.TotalMs, (double)kvp.Value.TotalMs / kvp.Value.Count)
        );
    }
    
    /// <summary>
    /// Setzt alle gesammelten Statistiken zurück
    /// </summary>
    public static void ClearStatistics()
    {
        _performanceStats.Clear();
    }
}
