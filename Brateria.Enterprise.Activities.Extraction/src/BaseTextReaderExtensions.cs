/*
 * Runs a list of extraction patterns against one text, either spread over threads or one after
 * another, and hands the gathered lines to the reader's non-public DecodeResults method.
 * ProcessRegexParallel drops disabled patterns and blank text, then lets ParallelProcessingConfig
 * pick the mode; stopOnFirst always forces the sequential path. Both paths pass each pattern alone
 * to the reader's own ProcessRegex through ProcessSinglePatternSafely, so the matching itself
 * stays in BaseTextReader. When DecodeResults is not found by reflection, the raw lines are
 * returned instead, and an empty outcome comes back as null.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Concurrent;
using System.Reflection;

namespace Brateria.Enterprise.Activities.Extraction;

/// <summary>
/// Extension Methods für optimierte parallele Verarbeitung im BaseTextReader
/// </summary>
public static class BaseTextReaderExtensions
{
    /// <summary>
    /// Optimierte parallele Verarbeitung von Regex-Patterns
    /// </summary>
    /// <param name="reader">BaseTextReader instance</param>
    /// <param name="patterns">Liste der IExtractionPattern</param>
    /// <param name="orgText">Text für Pattern-Matching</param>
    /// <param name="ignoreEmptyAlternatives">Flag für leere Alternativen</param>
    /// <param name="line">OcrLine für Position-Informationen</param>
    /// <param name="region">Region für räumliche Constraints</param>
    /// <param name="stopOnFirst">Flag ob erste Übereinstimmung gestoppt werden soll</param>
    /// <returns>Liste der gefundenen OcrLines oder null</returns>
    public static List<OcrLine> ProcessRegexParallel(
        this BaseTextReader reader, 
        List<IExtractionPattern> patterns, 
        string orgText, 
        bool ignoreEmptyAlternatives, 
        OcrLine line, 
        Region region, 
        bool stopOnFirst)
    {
        // Null, empty or whitespace-only text yields null rather than an empty list, the same
        // value returned when nothing matches.
        if (string.IsNullOrWhiteSpace(orgText))
        {
            return null;
        }
        
        // Only enabled patterns count toward the parallel threshold: with the default
        // MinPatternsForParallel of 3, five patterns of which two are disabled still go parallel,
        // while four with two disabled run sequentially.
        var enabledPatterns = patterns.Where(p => p.Enabled).ToArray();
        if (enabledPatterns.Length == 0)
        {
            return null;
        }
        
        // Every pattern sees the trimmed text, so leading or trailing whitespace never takes part
        // in a match.
        var cleanText = orgText.Trim();
        
        // Entscheide über Verarbeitungsmodus
        if (ParallelProcessingConfig.ShouldUseParallelProcessing(enabledPatterns.Length, stopOnFirst))
        {
            return ProcessPatternsInParallel(reader, enabledPatterns, cleanText, ignoreEmptyAlternatives, line, region);
        }
        else
        {
            return ProcessPatternsSequentially(reader, enabledPatterns, cleanText, ignoreEmptyAlternatives, line, region, stopOnFirst);
        }
    }
    
    /// <summary>
    /// Parallele Pattern-Verarbeitung mit ConcurrentBag für optimale Performance
    /// </summary>
    private static List<OcrLine> ProcessPatternsInParallel(
        BaseTextReader reader,
        IExtractionPattern[] patterns,
        string orgText,
        bool ignoreEmptyAlternatives,
        OcrLine line,
        Region region)
    {
        // ConcurrentBag keeps no defined order, so the combined lines need not follow pattern
        // order as they do on the sequential path.
        var resultsBag = new ConcurrentBag<List<OcrLine>>();
        var parallelOptions = ParallelProcessingConfig.GetParallelOptions();
        
        // Parallele Verarbeitung jedes Patterns
        Parallel.ForEach(patterns, parallelOptions, pattern =>
        {
            // An exception from one pattern is caught so the loop goes on with the others; that
            // pattern then adds no lines.
            try
            {
                // stopOnFirst is passed as false; this path is only chosen when stopOnFirst is
                // false.
                var result = ProcessSinglePatternSafely(reader, pattern, orgText, ignoreEmptyAlternatives, line, region, false);
                if (result != null && result.Any())
                {
                    resultsBag.Add(result);
                }
            }
            catch (Exception)
            {
            }
        });
        
        // Kombiniere Ergebnisse
        var combinedResults = resultsBag.SelectMany(r => r).ToList();
        
        // DecodeResults is looked up by name as a non-public instance method of BaseTextReader; if
        // it is absent, the undecoded lines fall through to the final return.
        if (combinedResults.Any())
        {
            // Decode Ergebnisse
            var decodeMethod = typeof(BaseTextReader).GetMethod("DecodeResults", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (decodeMethod != null)
            {
                return (List<OcrLine>)decodeMethod.Invoke(reader, new object[] { combinedResults });
            }
        }
        
        return combinedResults.Any() ? combinedResults : null;
    }
    
    /// <summary>
    /// Sequenzielle Pattern-Verarbeitung (originaler Algorithmus)
    /// </summary>
    private static List<OcrLine> ProcessPatternsSequentially(
        BaseTextReader reader,
        IExtractionPattern[] patterns,
        string orgText,
        bool ignoreEmptyAlternatives,
        OcrLine line,
        Region region,
        bool stopOnFirst)
    {
        var lines = new List<OcrLine>();
        
        foreach (var pattern in patterns)
        {
            // Each pattern runs on its own so the loop can stop right after the first pattern that
            // yields lines.
            var patternResult = ProcessSinglePatternSafely(reader, pattern, orgText, ignoreEmptyAlternatives, line, region, stopOnFirst);
            if (patternResult != null && patternResult.Any())
            {
                lines.AddRange(patternResult);
                
                // With stopOnFirst, only the lines of the first matching pattern are decoded and
                // returned; later patterns never run.
                if (stopOnFirst)
                {
                    var decodeMethod = typeof(BaseTextReader).GetMethod("DecodeResults", 
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    
                    if (decodeMethod != null)
                    {
                        return (List<OcrLine>)decodeMethod.Invoke(reader, new object[] { lines });
                    }
                    
                    return lines;
                }
            }
        }
        
        // Without stopOnFirst, the lines of all patterns are collected in pattern order and
        // decoded together once.
        if (lines.Any())
        {
            var decodeMethod = typeof(BaseTextReader).GetMethod("DecodeResults", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (decodeMethod != null)
            {
                return (List<OcrLine>)decodeMethod.Invoke(reader, new object[] { lines });
            }
        }
        
        return lines.Any() ? lines : null;
    }
    
    /// <summary>
    /// Sichere Verarbeitung eines einzelnen Patterns
    /// </summary>
    private static List<OcrLine> ProcessSinglePatternSafely(
        BaseTextReader reader,
        IExtractionPattern pattern,
        string orgText,
        bool ignoreEmptyAlternatives,
        OcrLine line,
        Region region,
        bool stopOnFirst)
    {
        // Nutze bestehende ProcessRegex Methode für einzelnes Pattern
        var singlePatternList = new List<IExtractionPattern> { pattern };
        // Wrapping the pattern in a one-item list lets the reader's ProcessRegex do the matching
        // unchanged.
        return reader.ProcessRegex(singlePatternList, orgText, ignoreEmptyAlternatives, line, region, stopOnFirst);
    } 
}
