/*
 * Prepares an existing document process and one of its workflow documents to run again from a
 * DossierManagerReprocessMetadata, changing the passed objects in place. UpdateDocProcess moves
 * the process into a new working folder under the source process's root and rewrites its internal
 * paths. It copies version, start times, account settings and workflow from the source, then calls
 * ApplyDocProcessMetadata, which can also be called alone. UpdateAttachment points the first
 * media's PDF, OCR export and page files into the metadata folder and resets state by the excluded
 * flag.
 */
using System.IO;
using System.Linq;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.DossierManager;

public static class DossierManagerReprocessMapper
{
    /// <summary>
    /// Updates the document process.
    /// </summary>
    /// <param name="docProcess">The source document process.</param>
    /// <param name="metadata">The metadata.</param>
    /// <param name="sourceDocProcess">The file document process.</param>
    /// <param name="processId">The process identifier.</param>
    public static void UpdateDocProcess(BaseDocumentProcess docProcess, DossierManagerReprocessMetadata metadata, BaseDocumentProcess sourceDocProcess, int processId)
    {
        // Both old folder paths are read before GenerateWorkingFolder replaces them, because
        // UpdateInternalFolderPaths needs old and new values to rewrite paths still pointing at
        // the old locations.
        var originalWorkingFolder = docProcess.SessionWorkingFolder;
        var originalAccountTempFolder = docProcess.AccountTempFolder;

        // A fresh GUID as the folder name keeps each reprocess run apart under the same root.
        docProcess.GenerateWorkingFolder(sourceDocProcess.RootWorkingFolder, Guid.NewGuid().ToString(), "0");
        docProcess.UpdateInternalFolderPaths(originalWorkingFolder, docProcess.SessionWorkingFolder, originalAccountTempFolder, docProcess.AccountTempFolder);
        
        docProcess.IndexInMessageCollection = 0;
        docProcess.Version = sourceDocProcess.Version;
        docProcess.StartDownloadTime = sourceDocProcess.StartDownloadTime;
        docProcess.StartProcessTime = sourceDocProcess.StartProcessTime;
        docProcess.AccountSettingsId = sourceDocProcess.AccountSettingsId;
        docProcess.WorkflowId = sourceDocProcess.WorkflowId;

        ApplyDocProcessMetadata(docProcess, metadata, processId);
    }

    /// <summary>
    /// Applies the doc process metadata.
    /// </summary>
    /// <param name="docProcess">The source document process.</param>
    /// <param name="metadata">The metadata.</param>
    /// <param name="processId">The process identifier.</param>
    public static void ApplyDocProcessMetadata(BaseDocumentProcess docProcess, DossierManagerReprocessMetadata metadata, int processId)
    {
        // Characters from Path.GetInvalidFileNameChars are stripped, so the result depends on the
        // operating system; a null description stays null.
        docProcess.ProcessTagDescription = RemoveInvalidPathChars(metadata.TagDescription);
        // A null DossierId or VirtualTenantId becomes an empty string through Nullable ToString.
        docProcess.ProcessIdExternal = metadata.DossierId.ToString();
        docProcess.ProcessNameExternal = metadata.DossierName;
        docProcess.TenantIdExternal = metadata.VirtualTenantId.ToString();
        docProcess.TransactionIdExternal = metadata.TransactionId;
        docProcess.IsSkipAllBeforeValidation = true;
        // A missing OldState is stored as 0.
        docProcess.OldDocumentStateExternal = metadata.OldState.GetValueOrDefault();
        docProcess.ProcessIdTemp = processId;
    }

    /// <summary>
    /// Updates the attachment.
    /// </summary>
    /// <param name="att">The workflow attachment.</param>
    /// <param name="metadata">The metadata.</param>
    /// <returns>The workflow document.</returns>
    public static WorkflowDocument UpdateAttachment(WorkflowDocument att, DossierManagerReprocessMetadata metadata)
    {
        // Only the first media entry is rewritten, so Media must hold at least one item.
        var media = att.Media[0];
        // Only file names are kept: with MetaDataPath /meta, an OCR export /old/ocr.xml becomes
        // /meta/z/ocr.xml, while page images go directly into /meta.
        var metaDataPathZ = Path.Combine(metadata.MetaDataPath, "z");
        media.FileName = metadata.PdfFilePath;
        media.FileNameUnmodified = metadata.PdfFilePath;
        media.OcrResultsExportFile = Path.Combine(metaDataPathZ, Path.GetFileName(media.OcrResultsExportFile));

        foreach (var page in media.ValidationPages)
        {
            page.FileName = Path.Combine(metadata.MetaDataPath, Path.GetFileName(page.FileName));
        }
        att.UserFileName = metadata.UserFileName;
        att.DocumentIdExternal = metadata.DossierDocumentId;
        att.DocumentIdExternalInt = metadata.DossierDocumentIdInt;
        att.DossierDocumentParentId = metadata.DossierDocumentParentId;
        att.DossierDocumentIsExcluded = metadata.IsExcluded;
        att.DossierDocumentIsParent = metadata.IsParent;

        // Excluded documents go to Error with every page marked confirmed.
        if (metadata.IsExcluded)
        {
            att.DocumentState.State = DocumentState.DocumentStates.Error;
            att.Media[0].ValidationPages.ForEach(page => page.IsZoneSelectionConfirmed = true);
        }
        else
        {
            // This check must run before the state is set to None below: only a document coming
            // out of Error has its page confirmations cleared, others keep theirs.
            if (att.DocumentState.State == DocumentState.DocumentStates.Error)
            {
                att.Media[0].ValidationPages.ForEach(page => page.IsZoneSelectionConfirmed = false);
            }

            att.DocumentState.State = DocumentState.DocumentStates.None;
            att.DossierDocumentDetachChildrenOnRemove = false;
            att.DossierDocumentCommentFromRemoving = string.Empty;
            att.DossierDocumentRefusalGroundsFromRemoving = string.Empty;
        }

        // Tags are pipe-separated with empty parts dropped: "a||b|" gives [a, b]; a null value
        // gives an empty list.
        att.DocumentTags = metadata.DocumentTags?.Split("|", StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>();

        return att;
    }

    /// <summary>
    /// Removes the invalid path chars.
    /// </summary>
    /// <param name="s">The source string.</param>
    /// <returns>A string.</returns>
    private static string RemoveInvalidPathChars(string s)
    {
        if (s is null)
        {
            return null; // Handle null input gracefully
        }

        // Get the invalid file name characters for the current OS
        var invalidChars = Path.GetInvalidFileNameChars();

        // Filter out the invalid characters
        var result = "";
        // Kept characters stay in their original order; input made only of invalid characters
        // yields an empty string.
        foreach (var c in s)
        {
            if (!invalidChars.Contains(c))
            {
                result += c;
            }
        }

        return result;
    }
}
