/*
 * Builds case-insensitive black and white lists from text files in a lists folder and applies them
 * to workflow documents' extraction results as recorded items that are replayed later. The global
 * files are loaded first. For origin dossier managers the process's own _ALL and _Invalid
 * whitelists and then blacklists follow, skipping entries not newer than the documents' earliest
 * stored list stamps, and the merged dictionaries are cached for up to 30 seconds.
 * DeleteFieldDossier records removals of matching alternatives, while ExtrapolateDossier searches
 * OCR text for whitelist values and records additions and description changes; both record page
 * unconfirmations and end by creating missing list files and restamping the documents.
 * ApplyTempBwListChanges replays the recorded items, and reading a list file may first rewrite it
 * with timestamps and, for whitelists, the default description.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System;
using System.Runtime.InteropServices;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Activities.ZoneSelection.Helpers;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Concurrent;

namespace Brateria.Enterprise.Activities.ZoneSelection.BwListing
{
    public class BwListingService
    {
        /// <summary>
        /// Used only to turn the configured lists path into a concrete folder for the current
        /// process.
        /// </summary>
        private readonly IFieldPopulator _fieldPopulator;
        /// <summary>
        /// When true, every list file loads in full, because each minimum-stamp calculation resets
        /// to null on this flag; the global whitelist follows because its minimum is only computed
        /// when the global blacklist minimum exists.
        /// </summary>
        public bool IsIgnoreTimeStamps { get; set; }
        
        // Cache for consolidated lists
        private Dictionary<string, ConsolidatedListEntry> _cachedBlacklist;
        /// <summary>
        /// The cached dictionaries are handed out by reference to every caller that hits the cache,
        /// so any change made to them would be seen by later calls within the cache window.
        /// </summary>
        private Dictionary<string, ConsolidatedListEntry> _cachedWhitelist;
        /// <summary>
        /// Path, external process id, mode flag and document count joined by pipes; documents enter
        /// the key only through their count.
        /// </summary>
        private string _lastCacheKey;
        /// <summary>
        /// Build time of the cached lists, compared both for the 30-second age and against list
        /// file write times.
        /// </summary>
        private DateTime _lastCacheTime;
        
        // Default description value for new entries
        private string _defaultDescriptionValue;

        /// <summary>
        /// _defaultDescriptionValue stays null until ExtrapolateDossier or DeleteFieldDossier runs.
        /// </summary>
        public BwListingService(IFieldPopulator pop)
        {
            _fieldPopulator = pop;
            _cachedBlacklist = null;
            _cachedWhitelist = null;
            _lastCacheKey = null;
            // MinValue marks that no build has happened yet.
            _lastCacheTime = DateTime.MinValue;
        }

        /// <summary>
        /// Gets consolidated lists with caching to avoid re-processing for each document
        /// </summary>
        private (Dictionary<string, ConsolidatedListEntry> blacklist, Dictionary<string, ConsolidatedListEntry> whitelist) GetConsolidatedLists(
            string bwListsPath, 
            string processIdExternal, 
            List<WorkflowDocument> documentsToProcess, 
            bool isOriginDossierManager)
        {
            // Create cache key based on input parameters
            var cacheKey = $"{bwListsPath}|{processIdExternal}|{isOriginDossierManager}|{documentsToProcess.Count}";
            
            // Check if we can use cached data
            if (_cachedBlacklist != null && _cachedWhitelist != null && 
                _lastCacheKey == cacheKey && 
                DateTime.Now.Subtract(_lastCacheTime).TotalSeconds < 30) // Cache for 30 seconds
            {
                // Check if files have been modified since cache was created
                if (!HasBwListFilesChanged(bwListsPath, processIdExternal))
                {
                    // A hit needs both dictionaries, an identical key, an age under 30 seconds and
                    // no list file written since the build; a call 12 seconds after the build with
                    // the same key reuses the lists, one at 31 seconds rebuilds them.
                    return (_cachedBlacklist, _cachedWhitelist);
                }
            }
            
            // Cache is invalid, rebuild it
            var (blacklist, whitelist) = ConsolidateAllLists(bwListsPath, processIdExternal, documentsToProcess, isOriginDossierManager);
            
            // Store in cache
            _cachedBlacklist = blacklist;
            // A miss caused only by age also replaces the cache, so the 30-second window restarts
            // from this build.
            _cachedWhitelist = whitelist;
            _lastCacheKey = cacheKey;
            // Taken after ConsolidateAllLists, so list files rewritten while loading carry earlier
            // write times and do not invalidate the fresh cache on the next call.
            _lastCacheTime = DateTime.Now;
            
            return (blacklist, whitelist);
        }

        /// <summary>
        /// Checks if any B/W list files have been modified since the cache was created
        /// </summary>
        private bool HasBwListFilesChanged(string bwListsPath, string processIdExternal)
        {
            try
            {
                // The same six names ConsolidateAllLists reads, so a write to any of them forces a
                // rebuild, including process files that were not loaded because the caller was not
                // an origin dossier manager.
                var filesToCheck = new[]
                {
                    System.IO.Path.Combine(bwListsPath, "[Global]_BL_ALL.txt"),
                    System.IO.Path.Combine(bwListsPath, "[Global]_WL_ALL.txt"),
                    System.IO.Path.Combine(bwListsPath, $"[{processIdExternal}]_BL_ALL.txt"),
                    System.IO.Path.Combine(bwListsPath, $"[{processIdExternal}]_BL_Invalid.txt"),
                    System.IO.Path.Combine(bwListsPath, $"[{processIdExternal}]_WL_ALL.txt"),
                    System.IO.Path.Combine(bwListsPath, $"[{processIdExternal}]_WL_Invalid.txt")
                };

                foreach (var file in filesToCheck)
                {
                    // A missing file counts as unchanged, so deleting a list file after the build
                    // does not by itself invalidate the cache.
                    if (File.Exists(file))
                    {
                        var fileInfo = new FileInfo(file);
                        // Both times are local; an empty file created by UpdateTimestamps after
                        // the build is newer than _lastCacheTime, so the next call rebuilds.
                        if (fileInfo.LastWriteTime > _lastCacheTime)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                // If we can't check files, assume they've changed to be safe
                return true;
            }
        }

        /// <summary>
        /// Clears the cache (can be called manually if needed)
        /// </summary>
        public void ClearCache()
        {
            // The next GetConsolidatedLists call always rebuilds, since a hit needs non-null
            // dictionaries.
            _cachedBlacklist = null;
            _cachedWhitelist = null;
            _lastCacheKey = null;
            _lastCacheTime = DateTime.MinValue;
        }

        /// <summary>
        /// Gets cache performance statistics
        /// </summary>
        public string GetCacheStatus()
        {
            if (_cachedBlacklist == null || _cachedWhitelist == null)
            {
                return "Cache: Empty";
            }

            var cacheAge = DateTime.Now.Subtract(_lastCacheTime);
            // Takes the key's first 50 characters and appends "..." even when the key is shorter;
            // "lists|P1|True|3" shows as "lists|P1|True|3...".
            var keyPreview = _lastCacheKey != null ? _lastCacheKey.Substring(0, Math.Min(50, _lastCacheKey.Length)) + "..." : "null";
            
            // Age is measured from the last build, not from the last cache hit.
            return $"Cache: {_cachedBlacklist.Count} BL entries, {_cachedWhitelist.Count} WL entries, " +
                   $"Age: {cacheAge.TotalSeconds:F1}s, Key: {keyPreview}";
        }

        /// <summary>
        /// Builds fresh dictionaries in order: global files, then process whitelists, then process
        /// blacklists, where each later stage displaces only Global entries. Because process
        /// blacklists remove only Global whitelist entries, a value in both a process whitelist and
        /// a process blacklist ends up in both dictionaries.
        /// </summary>
        private (Dictionary<string, ConsolidatedListEntry> blacklist, Dictionary<string, ConsolidatedListEntry> whitelist) ConsolidateAllLists(
            string bwListsPath, 
            string processIdExternal, 
            List<WorkflowDocument> documentsToProcess, 
            bool isOriginDossierManager)
        {
            // Initialize dictionaries with consolidated data - ordered by list type priority
            var consolidatedBlacklist = new Dictionary<string, ConsolidatedListEntry>(10000, StringComparer.OrdinalIgnoreCase);
            // OrdinalIgnoreCase makes "Acme" and "ACME" one entry; 10000 is only the starting
            // capacity, not a limit.
            var consolidatedWhitelist = new Dictionary<string, ConsolidatedListEntry>(10000, StringComparer.OrdinalIgnoreCase);

            // LOAD 1: Global lists (lowest priority)
            LoadGlobalLists(bwListsPath, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist);

            // Only load external process lists if we're in origin dossier manager mode
            if (isOriginDossierManager)
            {
                // LOAD 2: External whitelists (all and invalid)
                LoadWhitelistFiles(bwListsPath, processIdExternal, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist);

                // LOAD 3: External blacklists (all and invalid - highest priority)
                LoadBlacklistFiles(bwListsPath, processIdExternal, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist);
            }

            return (consolidatedBlacklist, consolidatedWhitelist);
        }

        /// <summary>
        /// Loads the two global files; within a file later lines overwrite earlier ones for the
        /// same value, and the global blacklist and whitelist are not reconciled with each other.
        /// </summary>
        private void LoadGlobalLists(
            string bwListsPath, 
            List<WorkflowDocument> documentsToProcess, 
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist, 
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist)
        {
            var globalBlackListAllFileName = System.IO.Path.Combine(bwListsPath, "[Global]_BL_ALL.txt");
            var globalWhiteListAllFileName = System.IO.Path.Combine(bwListsPath, "[Global]_WL_ALL.txt");

            // Null means no stamp to filter by: the whole file is read and every entry kept.
            DateTime? lastMinGlobalBl = null;
            DateTime? lastMinGlobalWl = null;

            // Takes the earliest stamp across documents, so an entry is skipped only if every
            // document has already seen it; with no documents the loop never runs and the minimum
            // stays null.
            foreach (var doc in documentsToProcess)
            {
                // A single document without a global blacklist stamp makes the whole global
                // blacklist load.
                if (!doc.DossierBlackListGlobalLastUpdate.HasValue || IsIgnoreTimeStamps)
                {
                    lastMinGlobalBl = null;
                    break;
                }

                if (!lastMinGlobalBl.HasValue || doc.DossierBlackListGlobalLastUpdate.Value < lastMinGlobalBl.Value)
                {
                    lastMinGlobalBl = doc.DossierBlackListGlobalLastUpdate.Value;
                }
            }

            // The whitelist minimum is computed only when the blacklist minimum exists; otherwise
            // it stays null and the whole global whitelist loads even if every document has a
            // whitelist stamp.
            if (lastMinGlobalBl.HasValue)
            {
                foreach (var doc in documentsToProcess)
                {
                    if (!doc.DossierWhiteListGlobalLastUpdate.HasValue)
                    {
                        lastMinGlobalWl = null;
                        break;
                    }

                    if (!lastMinGlobalWl.HasValue || doc.DossierWhiteListGlobalLastUpdate.Value < lastMinGlobalWl.Value)
                    {
                        lastMinGlobalWl = doc.DossierWhiteListGlobalLastUpdate.Value;
                    }
                }
            }

            // Global Blacklist
            if (File.Exists(globalBlackListAllFileName))
            {
                var lastModifiedTime = new FileInfo(globalBlackListAllFileName).LastWriteTime;
                // The file is read only if written after the minimum stamp; with a minimum of
                // 09:00 and a file written at 08:45, no entries at all come from it.
                if (lastMinGlobalBl == null || lastModifiedTime > lastMinGlobalBl.Value)
                {
                    var globalBlackListAllFileEntries = LoadTimestampedFileEntries(globalBlackListAllFileName);
                    foreach (var (timestamp, value, descriptionValue) in globalBlackListAllFileEntries)
                    {
                        // Entries stamped at or before the minimum count as already applied; with
                        // a minimum of 09:00 an entry at 09:00 is skipped and one at 09:01 is
                        // kept.
                        if (lastMinGlobalBl.HasValue && timestamp <= lastMinGlobalBl.Value)
                        {
                            continue;
                        }
                        // Keys are trimmed values, and values that are blank after trimming are
                        // dropped.
                        var cleanedValue = CleanValue(value);
                        if (string.IsNullOrWhiteSpace(cleanedValue)) continue;
                        // Global lists have lowest priority - always add/override
                        consolidatedBlacklist[cleanedValue] = new ConsolidatedListEntry 
                        { 
                            Value = cleanedValue, 
                            Timestamp = timestamp, 
                            Source = BwListResultItem.SourceListType.Global,
                            DescriptionValue = descriptionValue
                        };
                    }
                }
            }

            // Global Whitelist
            if (File.Exists(globalWhiteListAllFileName))
            {
                var lastModifiedTime = new FileInfo(globalWhiteListAllFileName).LastWriteTime;
                // Same file-level skip as the blacklist, using the whitelist minimum.
                if (lastMinGlobalWl == null || lastModifiedTime > lastMinGlobalWl.Value)
                {
                    var globalWhiteListAllFileEntries = LoadTimestampedFileEntries(globalWhiteListAllFileName);
                    foreach (var (timestamp, value, descriptionValue) in globalWhiteListAllFileEntries)
                    {
                        // Same per-entry filter as the global blacklist, against the whitelist
                        // minimum.
                        if (lastMinGlobalWl.HasValue && timestamp <= lastMinGlobalWl.Value)
                        {
                            continue;
                        }
                        var cleanedValue = CleanValue(value);
                        if (string.IsNullOrWhiteSpace(cleanedValue)) continue;
                        // Global lists have lowest priority - always add/override
                        consolidatedWhitelist[cleanedValue] = new ConsolidatedListEntry 
                        { 
                            Value = cleanedValue, 
                            Timestamp = timestamp, 
                            Source = BwListResultItem.SourceListType.Global,
                            DescriptionValue = descriptionValue
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Loads the process's _ALL whitelist before its _Invalid one; for a value in both, the
        /// _ALL entry stays, because ProcessWhitelistEntries replaces only Global entries.
        /// </summary>
        private void LoadWhitelistFiles(
            string bwListsPath, 
            string processIdExternal, 
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist, 
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist)
        {
            var whiteListAllFileName = System.IO.Path.Combine(bwListsPath, $"[{processIdExternal}]_WL_ALL.txt");
            var whiteListInvalidFileName = System.IO.Path.Combine(bwListsPath, $"[{processIdExternal}]_WL_Invalid.txt");

            // External Whitelist (Allowed)
            if (File.Exists(whiteListAllFileName))
            {
                var whiteListAllFileEntries = LoadTimestampedFileEntries(whiteListAllFileName);
                // The selector reads the document stamp belonging to this file, so each file is
                // filtered by its own minimum.
                ProcessWhitelistEntries(whiteListAllFileEntries, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist, 
                    BwListResultItem.SourceListType.All, doc => doc.DossierWhiteListAllLastUpdate);
            }

            // External Whitelist (Invalid)
            if (File.Exists(whiteListInvalidFileName))
            {
                var whiteListInvalidFileEntries = LoadTimestampedFileEntries(whiteListInvalidFileName);
                // Entries from this file are tagged Invalid, which ShouldApplyEntryToDocument
                // applies only to documents whose external process is not valid.
                ProcessWhitelistEntries(whiteListInvalidFileEntries, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist, 
                    BwListResultItem.SourceListType.Invalid, doc => doc.DossierWhiteListInvalidLastUpdate);
            }
        }

        // Utility method to create file with proper error handling
        private void CreateFileWithRetry(string filePath)
        {
            // Up to five tries 200 ms apart, so a lasting failure costs about 800 ms of sleeping
            // before the wrapping exception is thrown.
            const int maxRetries = 5;
            const int retryDelayMs = 200;

            // DirectoryNotFoundException and PathTooLongException derive from IOException, so a
            // missing folder is retried like a locked file; any other exception type propagates at
            // once.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Writes an empty file and would truncate an existing one; every caller checks
                    // File.Exists first.
                    File.WriteAllText(filePath, "");
                    break;
                }
                catch (IOException ex) // file is used by some other process
                {
                    if (attempt == maxRetries)
                    {
                        // On the last attempt the exception is wrapped with the path and attempt
                        // count and kept as the inner exception.
                        throw new Exception($"Error creating file {filePath} after {maxRetries} attempts: {ex.Message}", ex);
                    }
                    Thread.Sleep(retryDelayMs);
                }
                catch (UnauthorizedAccessException ex)
                {
                    if (attempt == maxRetries)
                    {
                        throw new Exception($"Error creating file {filePath} after {maxRetries} attempts: {ex.Message}", ex);
                    }
                    Thread.Sleep(retryDelayMs);
                }
            }
        }

        /// <summary>
        /// Loads the _ALL blacklist before the _Invalid one; an _Invalid entry cannot replace an
        /// _ALL entry for the same value, since only Global entries are replaced.
        /// </summary>
        private void LoadBlacklistFiles(
            string bwListsPath, 
            string processIdExternal, 
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist)
        {
            var blackListAllFileName = System.IO.Path.Combine(bwListsPath, $"[{processIdExternal}]_BL_ALL.txt");
            var blackListInvalidFileName = System.IO.Path.Combine(bwListsPath, $"[{processIdExternal}]_BL_Invalid.txt");

            // External Blacklist (All)
            if (File.Exists(blackListAllFileName))
            {
                var blackListAllFileEntries = LoadTimestampedFileEntries(blackListAllFileName);
                // Filtered by the documents' _ALL blacklist stamps, independently of the _Invalid
                // file.
                ProcessBlacklistEntries(blackListAllFileEntries, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist, 
                    BwListResultItem.SourceListType.All, doc => doc.DossierBlackListAllLastUpdate);
            }

            // External Blacklist (Invalid) - highest priority
            if (File.Exists(blackListInvalidFileName))
            {
                var blackListAllInvalidEntries = LoadTimestampedFileEntries(blackListInvalidFileName);
                ProcessBlacklistEntries(blackListAllInvalidEntries, documentsToProcess, consolidatedBlacklist, consolidatedWhitelist, 
                    BwListResultItem.SourceListType.Invalid, doc => doc.DossierBlackListInvalidLastUpdate);
            }
        }

        /// <summary>
        /// Merges one process whitelist file: filters by the documents' earliest stamp for that
        /// file, trims values, lifts Global blacklist entries and adds the value to the whitelist.
        /// Every call in this class passes All or Invalid as sourceType.
        /// </summary>
        private void ProcessWhitelistEntries(
            List<(DateTime timestamp, string value, string descriptionValue)> entries,
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist,
            BwListResultItem.SourceListType sourceType,
            Func<WorkflowDocument, DateTime?> getLastUpdate)
        {
            // Null means the whole file is kept, as with the global lists.
            DateTime? lastMin = null;

            foreach (var doc in documentsToProcess)
            {
                var lastUpdateValue = getLastUpdate(doc);
                // One document without a stamp for this file, or IsIgnoreTimeStamps, makes the
                // whole file load.
                if (!lastUpdateValue.HasValue || IsIgnoreTimeStamps)
                {
                    lastMin = null;
                    break;
                }

                // Keeps the earliest stamp across all documents.
                if (!lastMin.HasValue || lastUpdateValue.Value < lastMin.Value)
                {
                    lastMin = lastUpdateValue.Value;
                }
            }

            // Pre-filter and clean entries
            var filteredEntries = new List<(DateTime timestamp, string value, string descriptionValue)>(entries.Count);
            // Filtering and trimming finish before any dictionary change, so the merge loop sees
            // only non-blank trimmed values newer than the minimum.
            foreach (var (timestamp, value, descriptionValue) in entries)
            {
                if (lastMin.HasValue && timestamp <= lastMin.Value)
                {
                    continue;
                }
                var cleanedValue = CleanValue(value);
                if (!string.IsNullOrWhiteSpace(cleanedValue))
                {
                    filteredEntries.Add((timestamp, cleanedValue, descriptionValue));
                }
            }

            // Process filtered entries
            foreach (var (timestamp, cleanedValue, descriptionValue) in filteredEntries)
            {
                // Only Global blacklist entries give way; a value blacklisted by a process file
                // stays blacklisted while also being whitelisted here.
                if (consolidatedBlacklist.ContainsKey(cleanedValue))
                {
                    // Remove from blacklist if we allow it
                    if (consolidatedBlacklist[cleanedValue].Source == BwListResultItem.SourceListType.Global)
                    {
                        consolidatedBlacklist.Remove(cleanedValue);
                    }
                }

                // Add to whitelist - process_ext lists always override global lists
                if (!consolidatedWhitelist.ContainsKey(cleanedValue) || 
                    (consolidatedWhitelist[cleanedValue].Source == BwListResultItem.SourceListType.Global && sourceType != BwListResultItem.SourceListType.Global))
                {
                    // Added when absent or when the present entry is Global; an existing All or
                    // Invalid entry keeps its timestamp and description, so within one file the
                    // first line for a value wins.
                    consolidatedWhitelist[cleanedValue] = new ConsolidatedListEntry 
                    { 
                        Value = cleanedValue, 
                        Timestamp = timestamp, 
                        Source = sourceType,
                        DescriptionValue = descriptionValue
                    };
                }
            }
        }

        /// <summary>
        /// Mirror of ProcessWhitelistEntries with the lists swapped: filters by the documents'
        /// earliest stamp for this file, lifts Global whitelist entries and adds the value to the
        /// blacklist.
        /// </summary>
        private void ProcessBlacklistEntries(
            List<(DateTime timestamp, string value, string descriptionValue)> entries,
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            Dictionary<string, ConsolidatedListEntry> consolidatedWhitelist,
            BwListResultItem.SourceListType sourceType,
            Func<WorkflowDocument, DateTime?> getLastUpdate)
        {
            // Null means every entry of the file is kept.
            DateTime? lastMin = null;

            foreach (var doc in documentsToProcess)
            {
                var lastUpdateValue = getLastUpdate(doc);
                // One document without a stamp for this file, or IsIgnoreTimeStamps, makes the
                // whole file load.
                if (!lastUpdateValue.HasValue || IsIgnoreTimeStamps)
                {
                    lastMin = null;
                    break;
                }

                if (!lastMin.HasValue ||lastUpdateValue.Value < lastMin.Value)
                {
                    lastMin = lastUpdateValue.Value;
                }
            }

            // Pre-filter and clean entries
            var filteredEntries = new List<(DateTime timestamp, string value, string descriptionValue)>(entries.Count);
            foreach (var (timestamp, value, descriptionValue) in entries)
            {
                // Entries stamped at or before the minimum are treated as already applied and
                // skipped.
                if (lastMin.HasValue && timestamp <= lastMin.Value)
                {
                    continue;
                }
                var cleanedValue = CleanValue(value);
                if (!string.IsNullOrWhiteSpace(cleanedValue))
                {
                    filteredEntries.Add((timestamp, cleanedValue, descriptionValue));
                }
            }

            // Process filtered entries
            foreach (var (timestamp, cleanedValue, descriptionValue) in filteredEntries)
            {
                // Only Global whitelist entries are removed; process whitelist entries stay even
                // when blacklisted here.
                if (consolidatedWhitelist.ContainsKey(cleanedValue))
                {
                    // Remove from whitelist if in blacklist
                    if (consolidatedWhitelist[cleanedValue].Source == BwListResultItem.SourceListType.Global)
                    {
                        consolidatedWhitelist.Remove(cleanedValue);
                    }
                }

                // Add to blacklist - process_ext lists always override global lists
                if (!consolidatedBlacklist.ContainsKey(cleanedValue) || 
                    (consolidatedBlacklist[cleanedValue].Source == BwListResultItem.SourceListType.Global && sourceType != BwListResultItem.SourceListType.Global))
                {
                    // Added when absent or when the present entry is Global, so the first process
                    // line for a value keeps its stamp and source.
                    consolidatedBlacklist[cleanedValue] = new ConsolidatedListEntry 
                    { 
                        Value = cleanedValue, 
                        Timestamp = timestamp, 
                        Source = sourceType,
                        DescriptionValue = descriptionValue
                    };
                }
            }
        }

        /// <summary>
        /// Reads a list file as (timestamp, value, description) tuples after first normalizing it;
        /// a missing file yields an empty list.
        /// </summary>
        private List<(DateTime timestamp, string value, string descriptionValue)> LoadTimestampedFileEntries(string fileName)
        {
            var result = new List<(DateTime timestamp, string value, string descriptionValue)>();
            if (!File.Exists(fileName)) return result;

            var fn = Path.GetFileName(fileName);
            // The description column is read only for names containing "_WL_"; for blacklist files
            // it is always empty.
            var hasDescription = fn.Contains("_WL_"); // Only whitelists have description
            // Fallback timestamp for lines whose first field does not parse as a date.
            var lastModified = new FileInfo(fileName).LastWriteTime;

            // A rewrite moves the write time to now, so the fallback is re-read to match the
            // stamps just written into the file.
            if (EnsureFileHasTimestampsAndDescriptionValues(fileName))
            {
                lastModified = new FileInfo(fileName).LastWriteTime;
            }

            using var reader = EncodingTextFileHelper.CreateStreamReader(fileName);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                var parts = line.Split(';');
                // Accepts "stamp;value[;description]" when DateTime.TryParse, under the current
                // culture, accepts the first field; fields after the third are ignored.
                if (parts.Length >= 2 && DateTime.TryParse(parts[0], out var parsedDateTime))
                {
                    var val = parts[1];
                    var descr = string.Empty;
                    if (hasDescription && parts.Length >= 3)
                    {
                        descr = parts[2];
                    }
                    
                    // In a whitelist, "<stamp>;ACME;Fraud" yields (stamp, "ACME", "Fraud"); in a
                    // blacklist the description would be empty.
                    result.Add((parsedDateTime, val, descr));
                }
                else
                {
                    var descr = string.Empty;
                    if (hasDescription && parts.Length >= 3)
                    {
                        descr = parts[2];
                    }
                    
                    // The whole line becomes the value, semicolons included; "ACME" yields (file
                    // write time, "ACME", "").
                    result.Add((lastModified, line, descr));
                }
            }

            return result;
        }

        /// <summary>
        /// Null or blank input gives an empty string; otherwise both ends are trimmed and inner
        /// spaces stay.
        /// </summary>
        private string CleanValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Trim leading/trailing whitespace
            return value.Trim();
        }

        /// <summary>
        /// Decides from the first three non-blank lines whether the file lacks timestamps or, for
        /// whitelists, descriptions, and if so rewrites every non-blank line; returns true only
        /// when it wrote the file.
        /// </summary>
        private bool EnsureFileHasTimestampsAndDescriptionValues(string filePath)
        {
            const int maxRetries = 5;
            const int retryDelayMs = 500;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    if (!File.Exists(filePath)) return false;

                    var allLines = EncodingTextFileHelper.ReadAllLines(filePath);
                    if (!allLines.Any()) return false;

                    // Only these sample lines decide; a file whose first three lines are stamped
                    // and described is left alone even if later lines are not.
                    var sampleLines = allLines.Where(line => !string.IsNullOrWhiteSpace(line)).Take(3).ToList();
                    if (!sampleLines.Any()) return false;

                    var fn = Path.GetFileName(filePath);
                    var hasDescription = fn.Contains("_WL_"); // Only whitelists have description
                    var isBlacklist = fn.Contains("_BL_");   // Blacklists don't have description

                    var allSampleLinesHaveTimestamps = true;
                    var allSampleLinesHaveDescriptionValues = true;
                    
                    foreach (var line in sampleLines)
                    {
                        // A sample line with no ';' or an unparsable first field marks the whole
                        // file as unstamped.
                        var parts = line.Split(';');
                        // Check for timestamps
                        if (parts.Length < 2 || !DateTime.TryParse(parts[0], out _))
                        {
                            allSampleLinesHaveTimestamps = false;
                        }
                        
                        // Check for description values
                        if (hasDescription)
                        {
                            // A whitelist sample line with fewer than three fields marks the whole
                            // file as lacking descriptions.
                            if (parts.Length < 3)
                                allSampleLinesHaveDescriptionValues = false;
                        }
                        else if (isBlacklist)
                        {
                            // Blacklists don't need description values
                            allSampleLinesHaveDescriptionValues = true;
                        }
                    }

                    var needsUpdate = false;
                    if (!allSampleLinesHaveTimestamps)
                        needsUpdate = true;
                    if (hasDescription && !allSampleLinesHaveDescriptionValues)
                        needsUpdate = true;

                    // No rewrite is needed, and false tells the caller the write time is
                    // unchanged.
                    if (!needsUpdate) return false;

                    var currentTimestamp = DateTime.Now;
                    // Every line prefixed in this pass gets the same stamp, at one-second
                    // resolution.
                    var timestampString = currentTimestamp.ToString("yyyy-MM-dd HH:mm:ss");

                    var updatedLines = new List<string>();
                    // Blank lines are dropped from the rewritten file.
                    foreach (var line in allLines.Where(line => !string.IsNullOrWhiteSpace(line)))
                    {
                        var parts = line.Split(';');
                        var updatedLine = line;

                        if (!allSampleLinesHaveTimestamps)
                        {
                            // Once the sample shows a missing stamp, every line is prefixed,
                            // including lines that already began with one; "ACME" becomes
                            // "<stamp>;ACME".
                            updatedLine = timestampString + ";" + line;
                            // Re-splitting lets the description step below see the new field
                            // count.
                            parts = updatedLine.Split(';');
                        }

                        // Add description value if needed (only for whitelists)
                        if (hasDescription && !allSampleLinesHaveDescriptionValues)
                        {
                            // A stamp and value get the default description appended:
                            // "<stamp>;ACME" becomes "<stamp>;ACME;<default>"; lines with three or
                            // more fields are kept as they are.
                            if (parts.Length == 2) // timestamp;value
                            {
                                // _defaultDescriptionValue is set by ExtrapolateDossier and
                                // DeleteFieldDossier before they load the lists.
                                updatedLine = $"{parts[0]};{parts[1]};{_defaultDescriptionValue}";
                            }
                            else if (parts.Length == 1) // just value
                            {
                                // One field remains here only when no prefix was added, i.e. the
                                // sample lines were stamped but this later line is not; it gets
                                // the current stamp and the default description.
                                updatedLine = $"{timestampString};{parts[0]};{_defaultDescriptionValue}";
                            }
                        }

                        updatedLines.Add(updatedLine);
                    }

                    // The write moves the file's write time to now.
                    EncodingTextFileHelper.WriteAllLines(filePath, updatedLines.ToArray());
                    return true;
                }
                catch (IOException ex) when (IsFileLocked(ex))
                {
                    // Only sharing and lock violations are retried, up to five attempts 500 ms
                    // apart.
                    if (attempt == maxRetries)
                    {
                        throw new Exception($"Error updating file timestamps and description values for {filePath} after {maxRetries} attempts: {ex.Message}");
                    }
                    Thread.Sleep(retryDelayMs);
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other failure, including IOExceptions that are not lock errors, is
                    // wrapped at once without retrying.
                    throw new Exception($"Error updating file timestamps and description values for {filePath}: {ex.Message}", ex);
                }
            }

            return false;
        }

        private bool IsFileLocked(IOException ex)
        {
            // A Win32-based HRESULT carries the error code in its low 16 bits; a sharing
            // violation, 0x80070020, masks to 32.
            var errorCode = Marshal.GetHRForException(ex) & 65535;
            return errorCode == 32 || errorCode == 33; // ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION
        }

        /// <summary>
        /// Records, without changing any document yet, which alternatives match active blacklist
        /// entries, then creates missing list files and restamps the documents.
        /// </summary>
        public BwListingResult DeleteFieldDossier(BwListingParameters parameters)
        {
            var result = new BwListingResult();
            // Loading the lists may rewrite whitelist files with the default description, so it
            // is set first, as in ExtrapolateDossier.
            _defaultDescriptionValue = parameters.Settings.DocumentValFields
                .FirstOrDefault(p => p.Name.Equals(parameters.Settings.ZoneSelectionContainerFieldName, StringComparison.OrdinalIgnoreCase))
                ?.InitialDescriptionValue ?? "";
            var bwListsPath = this._fieldPopulator.ConvertPath(parameters.Settings.BwListsPath, parameters.DocProcess);
            // Excluded documents are left out of matching and of the minimum-stamp calculation,
            // but UpdateTimestamps still stamps them because it iterates all parameters.Documents.
            var documentsToProcess = parameters.Documents.Where(p => (p.DocumentState.State != DocumentState.DocumentStates.Excluded)).ToList();

            // Get consolidated lists (cached for performance)
            var (consolidatedBlacklist, consolidatedWhitelist) = this.GetConsolidatedLists(bwListsPath, parameters.DocProcess.ProcessIdExternal, documentsToProcess, parameters.IsOriginDossierManager);

            // Apply consolidated blacklist
            ApplyConsolidatedBlacklist(documentsToProcess, consolidatedBlacklist, parameters, result);

            // Update timestamps
            UpdateTimestamps(parameters, bwListsPath);

            // Holds Removed and PageUnconfirmed items for ApplyTempBwListChanges.
            return result;
        }

        /// <summary>
        /// For each document and each applicable active entry, scans every extraction result for
        /// alternatives with a Line that BwListingHelper.IsCleanedMatch accepts, recording one
        /// Removed item per zone and entry.
        /// </summary>
        private void ApplyConsolidatedBlacklist(
            List<WorkflowDocument> documentsToProcess,
            Dictionary<string, ConsolidatedListEntry> consolidatedBlacklist,
            BwListingParameters parameters,
            BwListingResult result)
        {
            foreach (var doc in documentsToProcess)
            {
                foreach (var blacklistEntry in consolidatedBlacklist.Values.Where(e => e.IsActive))
                {
                    var shouldApplyBlacklist = ShouldApplyEntryToDocument(blacklistEntry, doc, parameters.IsOriginDossierManager);

                    if (shouldApplyBlacklist)
                    {
                        foreach (var extZone in doc.ExtractionResults.Results)
                        {
                            var extAlternatives = new List<IAlternative>();
                            // A null zone contributes nothing and leads to no item.
                            if (extZone != null)
                            {
                                var extAlts = extZone.Alternatives.Where(p => p.Line != null &&
                                            BwListingHelper.IsCleanedMatch(p.Value, blacklistEntry.Value, true)).ToList();

                                extAlternatives.AddRange(extAlts);
                            }

                            if (extAlternatives.Any())
                            {
                                // The item carries the entry's source so that later steps can tell
                                // which list caused the removal.
                                result.Results.Add(new BwListResultItem(doc, extAlternatives.ToList(), BwListResultItem.Actions.Removed, extZone, blacklistEntry.Source));

                                // One PageUnconfirmed item per distinct confirmed page among the
                                // matches; the same page can be listed again for another zone or
                                // entry.
                                foreach (var pageIndex in extAlternatives.Select(p => p.PageIndex).Distinct())
                                {
                                    // Page state is read from the first medium's ValidationPages
                                    // at the alternative's PageIndex.
                                    if (doc.Media[0].ValidationPages[pageIndex].IsZoneSelectionConfirmed)
                                    {
                                        result.Results.Add(new BwListResultItem(doc, null, BwListResultItem.Actions.PageUnconfirmed, null, blacklistEntry.Source) { PageIndex = pageIndex });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private bool ShouldApplyEntryToDocument(ConsolidatedListEntry entry, WorkflowDocument doc, bool isOriginDossierManager)
        {
            switch (entry.Source)
            {
                case BwListResultItem.SourceListType.Global:
                    return true; // Global applies to all dossiers
                case BwListResultItem.SourceListType.All:
                    return isOriginDossierManager; // _ALL.txt applies only to origin dossier managers
                case BwListResultItem.SourceListType.Invalid:
                    return isOriginDossierManager && !doc.IsExternalProcessValid; // _Invalid.txt applies only to origin dossier managers with invalid external process
                default:
                    // Source values other than these three are never applied.
                    return false;
            }
        }

        /// <summary>
        /// Captures each list file's write time before creating missing files, so a file created
        /// here does not supply a stamp from its creation; a missing file stamps the current time
        /// instead.
        /// </summary>
        private void UpdateTimestamps(BwListingParameters parameters, string bwListsPath)
        {
            var blackListAllFileName = System.IO.Path.Combine(bwListsPath, $"[{parameters.DocProcess.ProcessIdExternal}]_BL_ALL.txt");
            var blackListInvalidFileName = System.IO.Path.Combine(bwListsPath, $"[{parameters.DocProcess.ProcessIdExternal}]_BL_Invalid.txt");
            var blackListGlobalFileName = System.IO.Path.Combine(bwListsPath, $"[Global]_BL_ALL.txt");

            var whiteListAllFileName = System.IO.Path.Combine(bwListsPath, $"[{parameters.DocProcess.ProcessIdExternal}]_WL_ALL.txt");
            var whiteListInvalidFileName = System.IO.Path.Combine(bwListsPath, $"[{parameters.DocProcess.ProcessIdExternal}]_WL_Invalid.txt");
            var whiteListGlobalFileName = System.IO.Path.Combine(bwListsPath, $"[Global]_WL_ALL.txt");

            // A file written at 10:00 stamps documents with 10:00; on the next run that file is
            // read only if written after 10:00, and only its entries stamped after 10:00 are
            // loaded.
            var blackListAllFileDateTime = File.Exists(blackListAllFileName) ? new FileInfo(blackListAllFileName).LastWriteTime : DateTime.Now;
            var blackListInvalidFileDateTime = File.Exists(blackListInvalidFileName) ? new FileInfo(blackListInvalidFileName).LastWriteTime : DateTime.Now;
            var blackListGlobalFileDateTime = File.Exists(blackListGlobalFileName) ? new FileInfo(blackListGlobalFileName).LastWriteTime : DateTime.Now;

            var whiteListAllFileDateTime = File.Exists(whiteListAllFileName) ? new FileInfo(whiteListAllFileName).LastWriteTime : DateTime.Now;
            var whiteListInvalidFileDateTime = File.Exists(whiteListInvalidFileName) ? new FileInfo(whiteListInvalidFileName).LastWriteTime : DateTime.Now;
            var whiteListGlobalFileDateTime = File.Exists(whiteListGlobalFileName) ? new FileInfo(whiteListGlobalFileName).LastWriteTime : DateTime.Now;

            // Global files are created even when the external process id is blank.
            if (!File.Exists(blackListGlobalFileName))
            {
                CreateFileWithRetry(blackListGlobalFileName);
            }
            if (!File.Exists(whiteListGlobalFileName))
            {
                CreateFileWithRetry(whiteListGlobalFileName);
            }
            // With a blank external process id the process files are neither created nor stamped.
            if (!string.IsNullOrWhiteSpace(parameters.DocProcess.ProcessIdExternal))
            {
                if (!File.Exists(blackListAllFileName))
                {
                    CreateFileWithRetry(blackListAllFileName);
                }
                if (!File.Exists(blackListInvalidFileName))
                {
                    CreateFileWithRetry(blackListInvalidFileName);
                }
                if (!File.Exists(whiteListAllFileName))
                {
                    CreateFileWithRetry(whiteListAllFileName);
                }
                if (!File.Exists(whiteListInvalidFileName))
                {
                    CreateFileWithRetry(whiteListInvalidFileName);
                }
            }
            
            // Overwrites the stamps of every document passed in, excluded ones included.
            foreach (var doc in parameters.Documents)
            {
                doc.DossierWhiteListGlobalLastUpdate = whiteListGlobalFileDateTime;
                doc.DossierBlackListGlobalLastUpdate = blackListGlobalFileDateTime;
                
                if (!string.IsNullOrWhiteSpace(parameters.DocProcess.ProcessIdExternal))
                {
                    doc.DossierBlackListAllLastUpdate = blackListAllFileDateTime;
                    doc.DossierBlackListInvalidLastUpdate = blackListInvalidFileDateTime;
                    doc.DossierWhiteListAllLastUpdate = whiteListAllFileDateTime;
                    doc.DossierWhiteListInvalidLastUpdate = whiteListInvalidFileDateTime;
                }
            }
        }

        /// <summary>
        /// Searches each non-excluded document's OCR text for applicable whitelist values and
        /// records additions, description changes and page unconfirmations, while confidence raises
        /// and found-flags on existing alternatives are set at once. Ends like DeleteFieldDossier
        /// by creating missing list files and restamping documents.
        /// </summary>
        public BwListingResult ExtrapolateDossier(BwListingParameters parameters)  // Extrapolate is the new "AddFieldDossier"
        {
            var result = new BwListingResult();

            // Get the default description value from settings
            _defaultDescriptionValue = parameters.Settings.DocumentValFields
                .FirstOrDefault(p => p.Name.Equals(parameters.Settings.ZoneSelectionContainerFieldName, StringComparison.OrdinalIgnoreCase))
                ?.InitialDescriptionValue ?? "";

            // Removed from entry values before searching; "A-B C.D" becomes "ABCD".
            var delimiters = new char[] { '.', ',', ';', ':', '?', '!', '\"', '\'', '|', ' ', '-' };
            var bwListsPath = this._fieldPopulator.ConvertPath(parameters.Settings.BwListsPath, parameters.DocProcess);
            var documentsToProcess = parameters.Documents.Where(p => (p.DocumentState.State != DocumentState.DocumentStates.Excluded)).ToList();

            // Get consolidated lists (cached for performance)
            var (consolidatedBlacklist, consolidatedWhitelist) = this.GetConsolidatedLists(bwListsPath, parameters.DocProcess.ProcessIdExternal, documentsToProcess, parameters.IsOriginDossierManager);

            // One locator serves every document and entry; only Patterns[0].SearchPattern changes
            // per search.
            var extZoneLocator = new FormatLocator()
            {
                UseFirstAvailableOcrResult = true,
                LocatorOcrType = LocatorOcrTypes.UseAdvancedIfNoTextExists,
            };
            // Assigning Patterns[0] needs the new locator to hold at least one pattern slot.
            extZoneLocator.Patterns[0] = new Pattern(true)
            {
                SearchPattern = "",
                IgnoreCase = true,
                IgnoreChars = ".,;:!?-\"\'|",
                IsFixedText = true,
                WholeWord = true,
                IgnoreSpaces = true,
            };

            // Progress is reported as a 1-based running count before each document.
            var _progressIndex = 1;

            foreach (var doc in documentsToProcess)
            {
                var addedAlternatives = new List<IAlternative>();

                // Cancellation is checked once per document and throws, so neither the result nor
                // UpdateTimestamps is reached.
                parameters.CancellationToken.ThrowIfCancellationRequested();
                parameters.ProgressCallback?.Invoke(_progressIndex++);

                // Collect the whitelist values to search for, by source list
                var existingBlacklistValues = new Dictionary<string, string>(); // extValue -> descriptionValue
                var existingWhitelistValues = new Dictionary<string, string>(); // extValue -> descriptionValue  
                var existingGlobalWhitelistValues = new Dictionary<string, string>(); // extValue -> descriptionValue

                // existingBlacklistValues receives All-source entries, existingWhitelistValues
                // Invalid-source entries and existingGlobalWhitelistValues Global-source entries,
                // all taken from the whitelist.
                foreach (var entry in consolidatedWhitelist.Values.Where(e => e.IsActive))
                {
                    var shouldApplyBlacklist = ShouldApplyEntryToDocument(entry, doc, parameters.IsOriginDossierManager);

                    if (shouldApplyBlacklist)
                    {
                        // Keys are the stripped values, so "A.B" and "AB" collapse into one key
                        // and the first one met keeps its description.
                        string extValue = "" + string.Join("", entry.Value.Split(delimiters));
                        var descriptionValue = entry.DescriptionValue ?? "";
                        
                        switch (entry.Source)
                        {
                            case BwListResultItem.SourceListType.All:
                                if (!existingBlacklistValues.ContainsKey(extValue))
                                    existingBlacklistValues.Add(extValue, descriptionValue);
                                break;
                            case BwListResultItem.SourceListType.Invalid:
                                if (!existingWhitelistValues.ContainsKey(extValue))
                                    existingWhitelistValues.Add(extValue, descriptionValue);
                                break;
                            case BwListResultItem.SourceListType.Global:
                                if (!existingGlobalWhitelistValues.ContainsKey(extValue))
                                    existingGlobalWhitelistValues.Add(extValue, descriptionValue);
                                break;
                        }
                    }
                }

                // Documents with no applicable values skip OCR loading and zone lookup.
                if (existingBlacklistValues.Any() || existingWhitelistValues.Any() || existingGlobalWhitelistValues.Any())
                {
                    var needsOcrClearing = false;
                    
                    // Load OCR only once per document for all entries
                    if (doc.Media.Any())
                    {
                        // OCR is loaded only when the first medium has none; then every medium
                        // with an export file is loaded and later released again.
                        if (doc.Media[0].OcrResults == null || !doc.Media[0].OcrResults.Any())
                        {
                            needsOcrClearing = true;

                            foreach (var medium in doc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                            {
                                medium.OcrResults = Brateria.Enterprise.Common.Crypto.DeserializeOcrResults(medium.OcrResultsExportFile);
                            }
                        }
                    }

                    // First throws InvalidOperationException when no extraction result carries the
                    // container field name.
                    var extZone = doc.ExtractionResults.Results.First(p => p.ExtractionField.Name.Equals(parameters.Settings.ZoneSelectionContainerFieldName, StringComparison.OrdinalIgnoreCase));

                    // Now process each existing entry individually - search once per entry
                    foreach (var whitelistEntry in existingBlacklistValues)
                    {
                        // Searches run in the order All, Invalid, Global, which decides which
                        // source and description get recorded first for a box found by several
                        // lists.
                        this.ExecuteExtrapolateDossierValues(extZoneLocator, addedAlternatives, doc, extZone, whitelistEntry, BwListResultItem.SourceListType.All, result.Results);
                    }

                    // Matches the Invalid rule in ShouldApplyEntryToDocument: only documents whose
                    // external process is not valid are searched for these values.
                    if (!doc.IsExternalProcessValid)
                    {
                        // Process invalid whitelist entries - search once per entry
                        foreach (var blacklistEntry in existingWhitelistValues)
                        {
                            this.ExecuteExtrapolateDossierValues(extZoneLocator, addedAlternatives, doc, extZone, blacklistEntry, BwListResultItem.SourceListType.Invalid, result.Results);
                        }
                    }
                    
                    // Process existing global whitelist entries - search once per entry
                    foreach (var blacklistEntry in existingGlobalWhitelistValues)
                    {
                        this.ExecuteExtrapolateDossierValues(extZoneLocator, addedAlternatives, doc, extZone, blacklistEntry, BwListResultItem.SourceListType.Global, result.Results);
                    }
                    

                    // Only OCR loaded by this method is cleared; OCR present beforehand is kept.
                    if (needsOcrClearing)
                    {
                        foreach (var medium in doc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                        {
                            medium.OcrResults?.Clear();
                            medium.OcrResults = null;
                        }
                    }
                }
            }

            UpdateTimestamps(parameters, bwListsPath);
            return result;
        }

        /// <summary>
        /// Runs one search for one stripped value and, for each hit, either records it as a new
        /// alternative in extZone or upgrades the existing alternatives that cover it. s.Key is the
        /// search value and s.Value its description; addedAlts is emptied after each hit that added
        /// something.
        /// </summary>
        private void ExecuteExtrapolateDossierValues(FormatLocator loc, List<IAlternative> addedAlts, WorkflowDocument doc, IExtractionResult extZone, KeyValuePair<string, string> s, BwListResultItem.SourceListType sourceType, List<BwListResultItem> undoItems)
        {
            // Lowercased with the current culture; a null key gives a null pattern.
            loc.Patterns[0].SearchPattern = s.Key?.ToLower();
            var alts = loc.Execute(null, new List<WorkflowDocument>() { doc }, 0, new Progress<ProgressMessage>(), default, false, ".*", null, false);
            foreach (var res in alts)
            {
                // The two found-flags are always set opposite to each other, marking dossier-list
                // or global-list origin.
                var isGlobal = sourceType == BwListResultItem.SourceListType.Global;
                (res as Alternative)._isDossierWhitelistFound = !isGlobal;
                (res as Alternative)._isGlobalWhitelistFound = isGlobal;
                
                // Starts as new and becomes false when any extraction result has an alternative
                // whose box contains the hit's box on the same page.
                bool isSameResAlreadyFoundForExtRes = true;
                foreach (var extRe in doc.ExtractionResults.Results)
                {
                    // Containment uses left and top at or before, and right and bottom at or
                    // after, the hit's edges; equal boxes count.
                    var alreadyExistingAlternatives = extRe.Alternatives.Where(
                        p => p.Line != null && 
                        p.Line.Left <= res.Line.Left && 
                        p.Line.Right >= res.Line.Right && 
                        p.Line.Top <= res.Line.Top && 
                        p.Line.Bottom >= res.Line.Bottom && 
                        p.Line.PageIndex == res.Line.PageIndex
                    ).ToList();
                    
                    // An enclosing alternative that differs on any edge stops the scan of further
                    // results at once, skipping the loop below, so such larger alternatives get no
                    // confidence raise or flags.
                    if ((alreadyExistingAlternatives.Any(p => p.Line.Left != res.Line.Left || p.Line.Right != res.Line.Right || p.Line.Top != res.Line.Top || p.Line.Bottom != res.Line.Bottom)))
                    {
                        isSameResAlreadyFoundForExtRes = false;
                        break;
                    }
                    else if (alreadyExistingAlternatives.Any())
                    {
                        // An identical box also blocks the addition, but the scan goes on, so
                        // identical alternatives in later results are upgraded too.
                        isSameResAlreadyFoundForExtRes = false;
                    }

                    foreach (var alt in alreadyExistingAlternatives)
                    {
                        // Description changes are considered only for the exact same box in the
                        // container zone; HasSameLine also returns false for null lines.
                        if (extRe == extZone
                            && HasSameLine(alt, res)
                            )
                        {
                            AddRefusalGroundChangeIfNeeded(doc, alt, extZone, s.Value, sourceType, undoItems);
                        }

                        // Raised immediately, and no result item records this raise.
                        if (alt.Confidence < 100)
                        {
                            alt.Confidence = 100;
                        }

                        (alt as Alternative)._isDossierWhitelistFound = !isGlobal;
                        (alt as Alternative)._isGlobalWhitelistFound = isGlobal;
                    }
                }

                // A hit spanning 20–40 with an existing 10–50 alternative on the same page is not
                // added; with no covering alternative it is added carrying the entry's
                // description.
                if (isSameResAlreadyFoundForExtRes)
                {
                    res.DescriptionValue = s.Value;
                    addedAlts.Add(res);
                }

                // Because addedAlts is cleared after use, each new hit becomes its own Added item
                // with one alternative.
                if (addedAlts.Any())
                {
                    undoItems.Add(new BwListResultItem(doc, addedAlts.ToList(), BwListResultItem.Actions.Added, extZone, sourceType));

                    // Confirmed pages of the added hits are queued for unconfirming, one item per
                    // page and hit.
                    foreach (var pageIndex in addedAlts.Select(p => p.PageIndex).Distinct())
                    {
                        if (doc.Media[0].ValidationPages[pageIndex].IsZoneSelectionConfirmed)
                        {
                            undoItems.Add(new BwListResultItem(doc, null, BwListResultItem.Actions.PageUnconfirmed, null, sourceType) { PageIndex = pageIndex });
                        }
                    }
                    
                    addedAlts.Clear();
                }
            }
        }

        /// <summary>
        /// True only for the same page and all four edges equal; false if either side or its Line
        /// is null.
        /// </summary>
        private static bool HasSameLine(IAlternative existingAlternative, IAlternative foundAlternative)
        {
            if (existingAlternative?.Line == null || foundAlternative?.Line == null)
            {
                return false;
            }

            return existingAlternative.Line.PageIndex == foundAlternative.Line.PageIndex
                   && existingAlternative.Line.Left == foundAlternative.Line.Left
                   && existingAlternative.Line.Right == foundAlternative.Line.Right
                   && existingAlternative.Line.Top == foundAlternative.Line.Top
                   && existingAlternative.Line.Bottom == foundAlternative.Line.Bottom;
        }

        /// <summary>
        /// Records a RefusalGroundChanged item when the entry's description differs from the
        /// alternative's, ignoring case and surrounding spaces with null taken as empty. The
        /// alternative itself changes only when ApplyTempBwListChanges replays the item.
        /// </summary>
        private static void AddRefusalGroundChangeIfNeeded(
            WorkflowDocument doc,
            IAlternative alternative,
            IExtractionResult extZone,
            string newDescriptionValue,
            BwListResultItem.SourceListType sourceType,
            List<BwListResultItem> undoItems)
        {
            var existingDescriptionValue = alternative.DescriptionValue ?? string.Empty;
            newDescriptionValue = newDescriptionValue ?? string.Empty;

            // " Fraud " and "fraud" count as equal, so nothing is recorded.
            if (string.Equals(
                    existingDescriptionValue.Trim(),
                    newDescriptionValue.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Skips a second identical record for the same document, alternative and new
            // description; a different description from a later search is still recorded, and
            // replay applies them in list order, so the last one wins.
            var hasSamePendingRecord = undoItems.Any(item =>
                item.Action == BwListResultItem.Actions.RefusalGroundChanged &&
                ReferenceEquals(item.Document, doc) &&
                item.Alternatives?.Contains(alternative) == true &&
                string.Equals(item.NewDescriptionValue, newDescriptionValue, StringComparison.OrdinalIgnoreCase));

            if (hasSamePendingRecord)
            {
                return;
            }

            undoItems.Add(new BwListResultItem(
                doc,
                new List<IAlternative>() { alternative },
                BwListResultItem.Actions.RefusalGroundChanged,
                extZone,
                sourceType)
            {
                ExistingDescriptionValue = existingDescriptionValue,
                NewDescriptionValue = newDescriptionValue
            });

            // Queues a PageUnconfirmed item only for a confirmed page that has none yet for this
            // document, page and source.
            if (doc.Media[0].ValidationPages[alternative.PageIndex].IsZoneSelectionConfirmed &&
                !undoItems.Any(item =>
                    item.Action == BwListResultItem.Actions.PageUnconfirmed &&
                    ReferenceEquals(item.Document, doc) &&
                    item.PageIndex == alternative.PageIndex &&
                    item.SourceList == sourceType))
            {
                undoItems.Add(new BwListResultItem(doc, null, BwListResultItem.Actions.PageUnconfirmed, null, sourceType) { PageIndex = alternative.PageIndex });
            }
        }

        /// <summary>
        /// Replays recorded items in list order: removals and additions on the item's extraction
        /// result, description changes on its alternatives, and unconfirming on the first medium's
        /// page. With unconfidentOnly, only items for documents whose external process is not valid
        /// are applied.
        /// </summary>
        public void ApplyTempBwListChanges(bool unconfidentOnly, List<BwListResultItem> results)
        {
            // An empty list changes nothing.
            if (results.Any())
            {
                try
                {
                    foreach (var it in results)
                    {
                        switch (it.Action)
                        {
                            case BwListResultItem.Actions.Removed:
                                if (!unconfidentOnly || !it.Document.IsExternalProcessValid)
                                {
                                    foreach (var alt in it.Alternatives)
                                    {
                                        it.ExtractionResult.Alternatives.Remove(alt);
                                    }
                                }
                                break;
                            case BwListResultItem.Actions.Added:
                                if (!unconfidentOnly || !it.Document.IsExternalProcessValid)
                                {
                                    foreach (var alt in it.Alternatives)
                                    {
                                        // Adds the alternatives found by ExtrapolateDossier to the
                                        // container zone recorded in the item.
                                        it.ExtractionResult.Alternatives.Add(alt);
                                    }
                                }
                                break;
                            case BwListResultItem.Actions.RefusalGroundChanged:
                                if (!unconfidentOnly || !it.Document.IsExternalProcessValid)
                                {
                                    foreach (var alt in it.Alternatives)
                                    {
                                        alt.DescriptionValue = it.NewDescriptionValue;
                                        // Flags the alternative as changed in validation alongside
                                        // the new description.
                                        alt.IsValidationModified = true;
                                    }
                                }
                                break;
                            case BwListResultItem.Actions.PageUnconfirmed:
                                if (!unconfidentOnly || !it.Document.IsExternalProcessValid)
                                {
                                    // PageIndex set on the item selects the page on the first
                                    // medium.
                                    it.Document.Media[0].ValidationPages[it.PageIndex].IsZoneSelectionConfirmed = false;
                                }
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets performance statistics about the consolidated lists
        /// </summary>
        public string GetPerformanceStats()
        {
            if (_cachedBlacklist == null || _cachedWhitelist == null)
            {
                return "Performance: No data available (cache empty)";
            }

            // Counts entries of both cached dictionaries together.
            var totalEntries = _cachedBlacklist.Count + _cachedWhitelist.Count;
            var cacheAge = DateTime.Now.Subtract(_lastCacheTime);
            
            // The milliseconds shown are the time since the cache was built, not how long loading
            // took.
            return $"Performance: {totalEntries:N0} total entries loaded in {cacheAge.TotalMilliseconds:F0}ms, " +
                   $"BL: {_cachedBlacklist.Count:N0}, WL: {_cachedWhitelist.Count:N0}, " +
                   $"Memory usage: ~{EstimateMemoryUsage():N0} bytes";
        }
        
        /// <summary>
        /// Estimates memory usage of cached B/W lists
        /// </summary>
        private long EstimateMemoryUsage()
        {
            if (_cachedBlacklist == null || _cachedWhitelist == null)
                return 0;
                
            long totalBytes = 0;
            
            // Estimate string data (2 bytes per char + string overhead)
            foreach (var entry in _cachedBlacklist.Values)
            {
                // Per entry: two bytes per character of Value plus 24, then 40 and 8; "ACME" adds
                // 8 + 24 + 40 + 8 = 80 bytes. DescriptionValue and the dictionaries' own overhead
                // are not counted.
                totalBytes += (entry.Value?.Length ?? 0) * 2 + 24; // String overhead
                totalBytes += 40; // ConsolidatedListEntry object overhead
                totalBytes += 8;  // DateTime struct
            }
            
            foreach (var entry in _cachedWhitelist.Values)
            {
                totalBytes += (entry.Value?.Length ?? 0) * 2 + 24; // String overhead
                totalBytes += 40; // ConsolidatedListEntry object overhead
                totalBytes += 8;  // DateTime struct
            }
            
            return totalBytes;
        }

        /// <summary>
        /// One merged list value, with the timestamp and description of the line that supplied it
        /// and the kind of list it came from.
        /// </summary>
        public class ConsolidatedListEntry
        {
            /// <summary>
            /// Trimmed value, identical to its dictionary key.
            /// </summary>
            public string Value { get; set; }
            /// <summary>
            /// The line's own stamp, or the file's write time when the line had none.
            /// </summary>
            public DateTime Timestamp { get; set; }
            /// <summary>
            /// Global, All or Invalid, as set by the loader that added the entry.
            /// </summary>
            public BwListResultItem.SourceListType Source { get; set; }
            /// <summary>
            /// Both apply paths skip inactive entries; nothing in this class sets it to false.
            /// </summary>
            public bool IsActive { get; set; } = true;
            /// <summary>
            /// Always empty for entries from blacklist files.
            /// </summary>
            public string DescriptionValue { get; set; }
        }
    }
}
