/*
 * Runs the duplicate-removal activity for one process and picks a path from the mode in the
 * settings. The local, group and text-group exact modes read hashes from the ExtInfos table over
 * SQL Server. They link each duplicate to its original, store a count, and then remove the
 * duplicates from the document process. The OCR mode extracts page text and passes it, one
 * document at a time, to a text duplicate service backed by a PostgreSQL Inventory context. The
 * Inventory mode only recalculates duplicate fields there and removes nothing in this class.
 * Execute is the entry point and creates the text service that the OCR path relies on.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Activities.DuplicateRemoval.Services;
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings;
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Services;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.DuplicateRemoval
{
    public class DuplicateRemover : IActivity, IDisposable
    {
        private readonly IProgress<ProgressMessage> _progress;
        /// <summary>
        /// Filters every ExtInfos query and update, and is attached to each progress message this
        /// class reports.
        /// </summary>
        private readonly int _processId;
        private readonly CancellationToken _ct;


        /// <summary>
        /// Assigned only in the OCR branch of Execute and used by ExecuteTextExactMatch. Its
        /// repository holds the Inventory context, which Execute disposes when that branch returns.
        /// </summary>
        private ExactDupService? _exactDupService;
        
        public DuplicateRemover(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)

        {


            _progress = progress;
            _processId = processId;
            _ct = ct;

            
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {


            if (baseSettings is not DupRemovalSettings settings)
            {
                throw new InvalidOperationException("Duplicate removal settings are missing.");
            }

            // A stored mode that the settings could not map to a known type arrives here as the
            // unavailable placeholder.
            if (settings.DupRemovalTypeObject is DupRemovalTypeUnavailable)
            {
                throw new InvalidOperationException(
               "This duplicate mode is no longer available. Select a supported mode before running the flow.");
            }

            // Inventory mode is handled before the switch and needs a resolved relational
            // PostgreSQL profile. A missing profile or any other database type throws.
            if (settings.DupRemovalType == DupRemovalTypes.ExactMatchInventory)
            {
                var db = settings.ResolveDatabase() as IRelationalDataBaseSettings;
                if (db is null || db.DbType != RelationalDbTypes.PostgreSql)
                {
                    throw new InvalidOperationException(
                        "Exact duplicate rebuild requires an existing PostgreSQL Inventory database profile.");
                }

                using var context = InventoryDatabase.Create(db.ConnectionString);
                _progress.Report(new($"Starting Inventory exact duplicate rebuild. Only duplicate fields will be updated.",_processId));
                // Blocks synchronously on the async rebuild and passes the cancellation token
                // through. The callback turns each progress snapshot into a report.
                var result = new InventoryExactDuplicateService(context).RecalculateAllAsync(p => _progress.Report(new(
                        $"Inventory exact duplicates: {p.Groups} groups, {p.Documents} documents, {p.Changed} changed, {p.MissingHashes} missing/invalid hashes; {p.Elapsed.TotalSeconds:F1}s.", _processId)), _ct).GetAwaiter().GetResult();

                _progress.Report(new($"Inventory exact duplicate rebuild completed: {result.Changed} changed documents in {result.Elapsed.TotalSeconds:F1}s.", _processId));
                return true;

            }

            switch (settings.DupRemovalType)
            {

                case DupRemovalTypes.ExactMatchLocal:
                case DupRemovalTypes.ExactMatchGroup:
                case DupRemovalTypes.ExactMatchTextGroup:
                    return ExecuteExactMatch(docProcess, settings, pop);

                case DupRemovalTypes.ExactMatchOcr:
                {
                    // Unlike Inventory mode, this looks the database up by name only, through
                    // InventoryDatabaseProfile, which returns the resolved database's name when
                    // one is found.
                    var database = SCProjectCollections.GetDatabaseByName(settings.InventoryDatabaseProfile);
                    if (database is null)
                    {
                        throw new InvalidOperationException("Duplicate detection requires a PostgreSQL Inventory profile.");
                    }

                    // The using declaration disposes the context only when this case block exits,
                    // after the blocking text run below has finished with it.
                    using var context = InventoryDatabase.Create(database.ConnectionString);
                    _exactDupService = new ExactDupService(new ExactMatchRepository(context, Microsoft.Extensions.Logging.Abstractions.NullLogger<ExactMatchRepository>.Instance), Microsoft.Extensions.Logging.Abstractions.NullLogger<ExactDupService>.Instance);
                    return ExecuteTextExactMatchSync(docProcess, settings, pop);
                }

                default:
                    throw new InvalidOperationException("Unsupported duplicate removal mode. No documents have been removed.");
            }
        }

        /// <summary>
        /// Works entirely in ExtInfos for this process. It collects every row whose hash ranks
        /// after the earliest DateReceived for that hash, walks the rows as consecutive hash
        /// groups, and finds each group's original. It writes OrgDocumentId and DuplicatesCount,
        /// sets counts still null to zero, and then removes each collected document from the
        /// process.
        /// </summary>
        private bool ExecuteExactMatch(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            
            // Get all documents with the same hash, excluding the first one (original)
            string query = @"SELECT [hash], [DocumentId], [filename]
                    FROM (
                         SELECT 
                             [hash], [DocumentId], [filename],
                             ROW_NUMBER() OVER (PARTITION BY [hash] ORDER BY DateReceived) AS intRow
                         FROM ExtInfos WHERE processid = @ProcessId 
                    ) AS d
                    WHERE intRow != 1";

            // Pairs of DocumentId and hash for every non-first row, kept in the order the reader
            // returns them.
            List<KeyValuePair<Guid, string>> duplicateHashes = [];

            using SqlConnection connection = new(docProcess.ConnectionStringInternal);
            connection.Open();
            using SqlCommand command = new(query, connection);
            command.Parameters.AddWithValue("@ProcessId", _processId);
            SqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                duplicateHashes.Add(new KeyValuePair<Guid, string>(reader.GetGuid(1), reader.GetString(0)));
            }

            //Dummy entry so the last hash group is also processed
            duplicateHashes.Add(new KeyValuePair<Guid, string>(Guid.Empty, ""));
            reader.Close();
            if (duplicateHashes.Any())
            {
                var _allDocuments = docProcess.AllExportDocuments;
                //We take the hash from the first one because we are going to use it as a way to indicate that we are passing to a new different hash
                var lastHash = duplicateHashes.First().Value;
                // Counts the entries seen for the current hash, starting with the first entry.
                var lastHashDocumentRows = 1;

                // Worked example: entries A:h1, B:h1, C:h2 plus the sentinel. B matches h1, so the
                // count becomes 2. At C the h1 group is closed with count 2 and the counter
                // resets. At the sentinel the h2 group is closed with count 1.
                for (int i = 1; i < duplicateHashes.Count; i++)
                {
                    if (!duplicateHashes[i].Value.Equals(lastHash))
                    {
                        // Gathers every entry with the closing hash, wherever it sits in the list,
                        // so the next query can exclude them.
                        var lastHashRows = duplicateHashes.Where(p => p.Value.Equals(lastHash)).ToList();

                        // The document with this hash that is not among the collected duplicates
                        // is the original. ExecuteScalar returns the first such DocumentId, or
                        // null when there is none, and then the group is left unmarked.
                        query = "SELECT DocumentId FROM ExtInfos WHERE processid = @ProcessId AND [Hash] = @Hash AND NOT documentId IN (SELECT value FROM STRING_SPLIT(@DocumentIds, ','))";
                        command.CommandText = query;
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@ProcessId", _processId);
                        command.Parameters.AddWithValue("@Hash", lastHash);
                        command.Parameters.AddWithValue("@DocumentIds", string.Join(",", lastHashRows.Select(p => p.Key.ToString())));


                        var selectedDocumentId = command.ExecuteScalar();
                        if (selectedDocumentId != null)
                        {
                            Guid originalDocumentId = (Guid)selectedDocumentId;
                            // Points every other row with the hash at the original. The count is
                            // the number of collected duplicates, so a hash shared by three
                            // documents gets 2, and the next statement gives the original the same
                            // value.
                            query = "UPDATE ExtInfos SET OrgDocumentId = @OrgDocumentId, DuplicatesCount = @DuplicateCount WHERE processid = @ProcessId AND [Hash] = @Hash AND DocumentId <> @OrgDocumentId";
                            command.CommandText = query;
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@ProcessId", _processId);
                            command.Parameters.AddWithValue("@Hash", lastHash);
                            command.Parameters.AddWithValue("@OrgDocumentId", originalDocumentId);
                            command.Parameters.AddWithValue("@DuplicateCount", lastHashDocumentRows);
                            command.ExecuteNonQuery();

                            query = "UPDATE ExtInfos SET DuplicatesCount = @DuplicateCount WHERE processid = @ProcessId AND DocumentId = @DocumentId";
                            command.CommandText = query;
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@ProcessId", _processId);
                            command.Parameters.AddWithValue("@DocumentId", originalDocumentId);
                            command.Parameters.AddWithValue("@DuplicateCount", lastHashDocumentRows);
                            command.ExecuteNonQuery();
                        }

                        //for the next loop iteration
                        lastHash = duplicateHashes[i].Value;
                        lastHashDocumentRows = 1;
                    }
                    else
                    {
                        lastHashDocumentRows++;
                    }

                }

                //Update all to 0 duplicates if the value is null
                query = "UPDATE ExtInfos SET DuplicatesCount = 0 WHERE processid = @ProcessId AND DuplicatesCount IS NULL";
                // Runs after the group loop, so the only rows still null here have a unique hash
                // or belong to a group whose original was not found.
                command.CommandText = query;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@ProcessId", _processId);
                command.ExecuteNonQuery();

                var allErrorDocuments = docProcess.AllExportDocumentsError;
                // Drops the sentinel, which carries Guid.Empty.
                var documentIdToRemove = duplicateHashes.Where(p => p.Key != Guid.Empty);

                foreach (var item in documentIdToRemove)
                {

                    // A duplicate that sits in the error collection is reported and kept, and
                    // removal moves on to the next entry.
                    var errorDoc = allErrorDocuments.FirstOrDefault(p => p.DocumentId == item.Key);
                    if (errorDoc != null)
                    {
                        _progress.Report(new("File  " + errorDoc.OriginalFileName + " is a duplicate but part of the error documents collection and cannot be removed", _processId));
                        continue;
                    }

                    try
                    {

                        // First throws when the id is not in AllExportDocuments. That failure,
                        // like any removal failure, is rethrown with the document id and ends the
                        // loop after the earlier entries were processed.
                        var doc = _allDocuments.First(p => p.DocumentId == item.Key);
                        _progress.Report(new("Removing file: " + doc.OriginalFileName, _processId));
                        docProcess.RemoveDocument(doc, true);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Error removing document with ID {item.Key}: {ex.Message}");
                    }
                }



            }

            return true;

        }

        /// <summary>
        /// Runs the async text pass on the thread pool and blocks for its result. Any exception
        /// that escapes is reported and turned into false.
        /// </summary>
        private bool ExecuteTextExactMatchSync(IDocumentProcess docProcess, DupRemovalSettings settings, IFieldPopulator pop)
        {
            try
            {
                var task = Task.Run(async () => await ExecuteTextExactMatch(docProcess, settings, pop));
                return task.Result;
            }
            catch (Exception ex)
            {
                _progress.Report(new($"Error in exact text duplicate detection: {ex.Message}", _processId));
                return false;
            }
        }

        /// <summary>
        /// Sends each current export document's OCR text to the exact duplicate service under its
        /// external integer id. Cancellation breaks the loop and still returns true. Documents with
        /// no text or no id are skipped with a report. The first per-document error is reported and
        /// returns false, so later documents are not processed.
        /// </summary>
        private async Task<bool> ExecuteTextExactMatch(IDocumentProcess docProcess, DupRemovalSettings settings, IFieldPopulator pop)
        {
            _progress.Report(new("Starting exact text duplicate detection", _processId));

            try
            {
                var allDocuments = docProcess.CurrentExportDocuments;

                foreach (var doc in allDocuments)
                {
                    if (_ct.IsCancellationRequested)
                        break;

                    try
                    {
                        var text = GetDocumentText(doc);

                        if (string.IsNullOrWhiteSpace(text))
                        {
                            _progress.Report(new($"Skipping document {doc.OriginalFileName} - no text content found", _processId));
                            continue;
                        }

                        // Uses the external id of the first entry in the document's AllDocuments.
                        // First throws when that list is empty, and the catch below turns this
                        // into a false result.
                        var documentId = doc.AllDocuments.First().DocumentIdExternalInt;
                        if (documentId.HasValue)
                            await _exactDupService.CheckAndInsertAsync(documentId.Value, _processId, text, _ct);
                        else
                            _progress.Report(new($"Skipping document {doc.OriginalFileName} - no documentid found", _processId));

                    }
                    catch (Exception ex)
                    {
                        _progress.Report(new($"Error processing document {doc.OriginalFileName}: {ex.Message}", _processId));
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _progress.Report(new($"Error in exact text duplicate detection: {ex.Message}", _processId));
                return false;
            }
        }

        

        /// <summary>
        /// Uses only the first media item and its first OCR result, joining the page texts with
        /// single spaces, so pages "a" and "b" give "a b". No media gives an empty string. A
        /// failure, such as a media item without OCR results, is reported and also gives an empty
        /// string, so the caller skips the document.
        /// </summary>
        private string GetDocumentText(WorkflowDocument doc)
        {
            try
            {
                // Get text from OCR results if available
                if (doc.Media != null && doc.Media.Any())
                {
                    var media = doc.Media.First();
                    var ocrResult = media.OcrResults.First();
                    return string.Join(" ", ocrResult.Pages.Select(x=>x.Ocr));
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                _progress.Report(new($"Error extracting text from document {doc.OriginalFileName}: {ex.Message}", _processId));
                return string.Empty;
            }
        }



        /// <summary>
        /// Holds nothing to release, because the Inventory contexts are disposed inside Execute.
        /// </summary>
        public void Dispose()
        {
           
        }
    }
}
