/*
 * Cleans and screens text for training data, and routes trainer progress messages to a log file
 * and an optional downstream progress receiver. TextValidator's CleanText strips control
 * characters, replaces prohibited strings, turns line breaks and tabs into spaces and collapses
 * whitespace. IsValidText then checks length and letter-or-digit content, and ValidateAndCleanText
 * chains the two. GetValidationStatistics runs the same cleaning and checks over many texts and
 * tallies the first reason each one fails. TrainerMessageSink formats each ProgressMessage by its
 * type, appends it to a file under an instance lock, and forwards a formatted copy to the wrapped
 * receiver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Microsoft.Extensions.Configuration;

namespace Brateria.Enterprise.ClassBuilderBert
{
    public static class TextValidator
    {
        /// <summary>
        /// Matches any run of whitespace, including tabs, line breaks and other Unicode spaces, so
        /// replacing a match with one space collapses the whole run.
        /// </summary>
        private static readonly Regex _multipleWhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// Matches control characters except tab, line feed and carriage return (0x09, 0x0A, 0x0D),
        /// which CleanText later turns into spaces instead of deleting.
        /// </summary>
        private static readonly Regex _nonPrintableCharsRegex = new Regex(@"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", RegexOptions.Compiled);

        /// <summary>
        /// Validates and cleans text for training data
        /// </summary>
        /// <param name="text">Raw text</param>
        /// <param name="options">Validation options</param>
        /// <returns>Cleaned text or null if invalid</returns>
        public static string ValidateAndCleanText(string text, ValidationOptions? options = null)
        {
            // A missing options object falls back to the defaults: 10 to 1,000,000 characters, a
            // letter or digit required, and "|" replaced by a space.
            options ??= new ValidationOptions();

            // Null or empty input returns null without cleaning; whitespace-only input reaches
            // IsValidText, which rejects it because cleaning trims it to empty.
            if (string.IsNullOrEmpty(text))
                return null;

            // Clean the text first
            var cleanedText = CleanText(text, options);

            // Validate after cleaning
            if (!IsValidText(cleanedText, options))
                return null;

            return cleanedText;
        }

        /// <summary>
        /// Cleans text according to the specified options
        /// </summary>
        public static string CleanText(string text, ValidationOptions options)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var result = text;

            // Remove non-printable characters first
            if (options.RemoveNonPrintableChars)
            {
                // Runs before the line-break replacement; because tab, LF and CR fall outside the
                // pattern, "a\r\nb" survives here and becomes "a  b" in the next step.
                result = _nonPrintableCharsRegex.Replace(result, string.Empty);
            }

            // Remove or replace prohibited characters
            foreach (var prohibitedChar in options.ProhibitedChars)
            {
                // Each prohibited string is replaced in array order with ReplacementChar, so with
                // the defaults "x|y" becomes "x y".
                result = result.Replace(prohibitedChar, options.ReplacementChar);
            }

            // Handle line breaks - replace with space
            result = result.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");

            // Normalize whitespace
            if (options.NormalizeWhitespace)
            {
                // With normalization off, "a\r\nb" keeps its two spaces; with it on, it becomes "a
                // b".
                result = _multipleWhitespaceRegex.Replace(result, " ");
            }

            // Final trim
            result = result.Trim();

            return result;
        }

        /// <summary>
        /// Validates if text meets minimum requirements
        /// </summary>
        public static bool IsValidText(string text, ValidationOptions options)
        {
            // Also rejects text that cleaning reduced to empty, such as "|||" under the default
            // options.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Check length constraints
            if (text.Length < options.MinTextLength || text.Length > options.MaxTextLength)
                return false;

            // Check if contains alphanumeric characters (optional)
            if (options.RequireAlphanumeric)
            {
                // char.IsLetterOrDigit is Unicode-aware, so a text made only of punctuation and
                // symbols fails, while a single accented letter or non-Latin digit passes.
                if (!text.Any(char.IsLetterOrDigit))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Validates and cleans label text
        /// </summary>
        public static string? ValidateAndCleanLabel(string label)
        {
            // Labels use a fixed cleaning that ignores ValidationOptions and skips the
            // control-character regex; CR and LF are removed rather than spaced, so
            // "Invoice\nTotal" becomes "InvoiceTotal", and "|" becomes "-".
            if (string.IsNullOrWhiteSpace(label))
                return null;

            // Labels should be cleaner - no line breaks, normalized whitespace
            var cleanedLabel = label.Trim()
                .Replace("|", "-")
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace("\t", " ");

            // Normalize whitespace
            cleanedLabel = _multipleWhitespaceRegex.Replace(cleanedLabel, " ").Trim();

            // Check if empty after cleaning
            if (cleanedLabel.Length == 0)
                return null;

            // Check maximum length for labels
            if (cleanedLabel.Length > 100)
                return null;

            return cleanedLabel;
        }

        /// <summary>
        /// Gets validation statistics for a collection of texts
        /// </summary>
        public static ValidationStatistics GetValidationStatistics(IEnumerable<string> texts, ValidationOptions? options = null)
        {
            // Uses the same default options as ValidateAndCleanText, so the tallies match what
            // that method would accept.
            options ??= new ValidationOptions();
            var stats = new ValidationStatistics();

            foreach (var text in texts)
            {
                // Each text increments TotalTexts once and then exactly one of the five outcome
                // counters, so those counters add up to TotalTexts.
                stats.TotalTexts++;

                // Emptiness is judged on the raw text; a non-blank text that cleans to nothing,
                // such as "|||", is counted below as too short instead.
                if (string.IsNullOrWhiteSpace(text))
                {
                    stats.EmptyTexts++;
                    continue;
                }

                var cleanedText = CleanText(text, options);

                // The checks follow IsValidText's order, so a text that is both too short and
                // lacks letters or digits counts only as too short.
                if (cleanedText.Length < options.MinTextLength)
                {
                    stats.TooShortTexts++;
                    continue;
                }

                if (cleanedText.Length > options.MaxTextLength)
                {
                    stats.TooLongTexts++;
                    continue;
                }

                if (options.RequireAlphanumeric && !cleanedText.Any(char.IsLetterOrDigit))
                {
                    stats.NoAlphanumericTexts++;
                    continue;
                }

                stats.ValidTexts++;
            }

            return stats;
        }

        /// <summary>
        /// Configuration options for text validation and cleaning
        /// </summary>
        public class ValidationOptions
        {
            public int MinTextLength { get; set; } = 10;
            public int MaxTextLength { get; set; } = 1000000;
            public bool RequireAlphanumeric { get; set; } = true;
            public bool RemoveNonPrintableChars { get; set; } = true;
            public bool NormalizeWhitespace { get; set; } = true;

            // Characters to remove or replace
            public string[] ProhibitedChars { get; set; } = new[] { "|" };
            public string ReplacementChar { get; set; } = " ";
        }

        /// <summary>
        /// Statistics about text validation
        /// </summary>
        public class ValidationStatistics
        {
            public int TotalTexts { get; set; }
            public int ValidTexts { get; set; }
            public int EmptyTexts { get; set; }
            public int TooShortTexts { get; set; }
            public int TooLongTexts { get; set; }
            public int NoAlphanumericTexts { get; set; }

            /// <summary>
            /// For example, 4 texts with 3 valid give InvalidTexts 1 and ValidPercentage 75.0; with
            /// no texts the percentage is 0 rather than a division by zero.
            /// </summary>
            public int InvalidTexts => TotalTexts - ValidTexts;
            public double ValidPercentage => TotalTexts > 0 ? (double)ValidTexts / TotalTexts * 100 : 0;

            public override string ToString()
            {
                return $"Total: {TotalTexts}, Valid: {ValidTexts} ({ValidPercentage:F1}%), " +
                       $"Empty: {EmptyTexts}, Too Short: {TooShortTexts}, Too Long: {TooLongTexts}, " +
                       $"No Alphanumeric: {NoAlphanumericTexts}";
            }
        }
    }

    public sealed class TrainerMessageSink : IProgress<ProgressMessage>
    {
        /// <summary>
        /// Downstream receiver; it may be null, in which case messages go only to the log file.
        /// </summary>
        private readonly IProgress<ProgressMessage> _target;
        private readonly string _logFileName;
        /// <summary>
        /// The lock is per instance, so it serializes writes only among calls made through this
        /// sink.
        /// </summary>
        private readonly object _lock = new object();

        public TrainerMessageSink(IProgress<ProgressMessage> target, string logFileName)
        {
            _target = target;
            _logFileName = logFileName;
        }

        public void Report(ProgressMessage value)
        {
            // Null messages are dropped without logging.
            if (value == null)
                return;

            switch (value.Type)
            {
                case ProgressTypes.Normal:
                    AddMessage(value.Text);
                    break;

                case ProgressTypes.Obsolete:
                    // Obsolete messages use the normal format but are indented by two tabs.
                    AddMessage("\t\t" + value.Text);
                    break;

                case ProgressTypes.Block:
                    AddBlockMessage(value.Text);
                    break;

                case ProgressTypes.Error:
                    AddErrMessage(value.Text, value.Exception);
                    break;

                // Unrecognised types fall back to the normal format.
                default:
                    AddMessage(value.Text);
                    break;
            }
        }

        private void AddMessage(string strMessage)
        {
            // Local time and the managed thread id prefix every normal and block line, both in the
            // file and in the forwarded copy.
            var strMess = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Thread {Thread.CurrentThread.ManagedThreadId} : {strMessage}";
            LogMessageToFile(strMess);

            _target?.Report(new ProgressMessage(strMess));
        }

        private void AddBlockMessage(string strMessage)
        {
            var strMess = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Thread {Thread.CurrentThread.ManagedThreadId} : -----------------{strMessage}-----------------";
            LogMessageToFile(strMess);

            _target?.Report(new ProgressMessage(strMess));
        }

        private void AddErrMessage(string strMessage, Exception e)
        {
            // Error lines carry the thread id but no timestamp; the file entry appends
            // ExceptionLogFormatter.ToLogBlock(e), while the receiver gets the header and, as a
            // separate message, ToLogString(e) when that is not blank.
            var strMess = $"Thread {Thread.CurrentThread.ManagedThreadId} ---> {strMessage} <---";
            LogMessageToFile(strMess + ExceptionLogFormatter.ToLogBlock(e));

            _target?.Report(new ProgressMessage(
                $"Thread {Thread.CurrentThread.ManagedThreadId} ---> {strMessage} <---"));
            var exceptionMessage = ExceptionLogFormatter.ToLogString(e);
            if (!string.IsNullOrWhiteSpace(exceptionMessage))
                _target?.Report(new ProgressMessage("Exception details: " + exceptionMessage));
        }

        private void LogMessageToFile(string msg)
        {
            lock (_lock)
            {
                // The ".lck" sibling of this path is treated as another writer's lock; this method
                // only waits for it or deletes it and never creates one.
                string logfile = _logFileName;

                // Implement basic file locking with retry mechanism
                int retryCount = 0;
                const int maxRetries = 5;
                const int waitMs = 1000;

                // Wait for lock to release if it exists
                while (File.Exists(logfile + ".lck"))
                {
                    // Sleeps one second per check, up to five times; after that, each pass deletes
                    // the lock file, so a lock that persists delays the write by about five
                    // seconds before it is removed.
                    if (retryCount < maxRetries)
                    {
                        retryCount++;
                        Thread.Sleep(waitMs);
                    }
                    else
                    {
                        // Force delete lock file after timeout
                        File.Delete(logfile + ".lck");
                    }
                }

                // Write to log file
                try
                {
                    // File.AppendText creates the file if it is missing, and the using block
                    // closes it after each line, so no handle is held between messages.
                    using (var sw = File.AppendText(logfile))
                    {
                        sw.WriteLine(msg);
                    }
                }
                catch
                {
                    // If file is still locked, just skip logging
                    // This prevents crashes from concurrent access
                }
            }
        }
    }
}
