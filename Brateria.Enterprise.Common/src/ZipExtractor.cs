/*
 * Unpacks ZIP, 7z and RAR archives into a folder and records each kept file as a child
 * WorkflowDocument under a given parent, optionally mirroring archive folders as folder documents.
 * ExtractZip picks the engine: System.IO.Compression for ZIP, and the native 7-Zip library for
 * .7z, .rar or a parent named like a .7z.001 split set, with Aspose.Zip as the fallback when that
 * route yields no files. Each engine resets the per-archive counters, checks every entry's name
 * and size against the configured limits, and passes each file to ProcessFile. ProcessFile applies
 * the content settings and writes the file to a numbered path that does not clash with existing
 * files.
 */
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Toolbox;
using SevenZip;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Aspose.Zip.SevenZip;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Holds per-archive counters and 7-Zip progress flags in fields, so one instance should run
    /// one extraction at a time.
    /// </summary>
    public class ZipExtractor
    {
        /// <summary>
        /// Receives status, per-file and error messages, all tagged with _processId.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        /// <summary>
        /// Any limit that is zero or negative switches that check off (see
        /// ValidateArchiveEntryLimits).
        /// </summary>
        private readonly ArchiveExtractionLimits _limits;
        /// <summary>
        /// Set by extractor_ExtractionFinished and read by the polling loop in ExtractZip7ZAndRar
        /// to end the wait.
        /// </summary>
        private bool _extract7ZipCompleted;
        /// <summary>
        /// Last percentage reported by the 7-Zip Extracting event; the polling loop watches it for
        /// stalls.
        /// </summary>
        private int _extract7ZipProgress;
        /// <summary>
        /// Running entry count and uncompressed byte total for the archive being checked;
        /// ResetArchiveAccounting zeroes both at the start of each engine run.
        /// </summary>
        private int _archiveEntryCount;
        private long _archiveTotalExtractedBytes;
        /// <summary>
        /// Names refused as unsafe paths. ResetArchiveAccounting does not clear this list, so it
        /// grows across every archive handled by this instance.
        /// </summary>
        public List<string> RejectedEntries { get; } = new List<string>();

        public ZipExtractor(IProgress<ProgressMessage> progress, int processId, ArchiveExtractionLimits limits = null)
        {
            _progress = progress;
            _processId = processId;
            // With no limits given, a default ArchiveExtractionLimits instance is used, so _limits
            // is never null.
            _limits = limits ?? new ArchiveExtractionLimits();
        }

        /// <summary>
        /// Returns true when the extension matches a ZipFileFormats value, ignoring case; null,
        /// empty or whitespace input gives false.
        /// </summary>
        public static bool IsSupportedArchiveExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            // Surrounding spaces and leading dots are removed, so " .ZIP" and "zip" are both
            // compared as "zip".
            var normalizedExtension = extension.Trim().TrimStart('.');
            return EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>()
                .Any(format => format.Value.Equals(normalizedExtension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the number of files added as children under parent, counting files in nested
        /// folder documents too.
        /// </summary>
        public int ExtractZip(string zipFile, string extractPath, IBaseContentSettings settings, WorkflowDocument parent)
        {
            // The third test looks at the parent's original name, because the file on disk may
            // carry another extension when it is the first volume of a split 7z set.
            if (Path.GetExtension(zipFile).Equals(".7z", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(zipFile).Equals(".rar", StringComparison.OrdinalIgnoreCase) ||
                parent.OriginalFileName.EndsWith(".7z.001", StringComparison.OrdinalIgnoreCase))
            {
                var count = ExtractZip7ZAndRar(zipFile, extractPath, settings, parent);
                // A count of zero also arises when the native library cannot be loaded, and
                // Aspose.Zip is then tried. Validation errors from the native route propagate and
                // do not trigger this fallback.
                if (count <= 0)
                {
                    return ExtractZipAspose(zipFile, extractPath, settings, parent);
                }
                return count;
            }

            return ExtractZipMs(zipFile,extractPath,settings,parent);
        }

        /// <summary>
        /// Reads the ZIP through ZipArchive and keeps the archive's folder structure only when the
        /// settings ask for Flatten.
        /// </summary>
        private int ExtractZipMs(string zipFile, string extractPath, IBaseContentSettings settings, WorkflowDocument parent)
        {
            ResetArchiveAccounting();
            var currentParent = parent;
            var count = 0;
            using (var fileStrean = new FileStream(zipFile, FileMode.Open, FileAccess.Read))
            using (var archive = new ZipArchive(fileStrean, ZipArchiveMode.Read))
            {
                // Directory entries have an empty Name and are skipped; only file entries are
                // validated and counted.
                foreach (var entry in archive.Entries)
                {
                    // Each entry starts again from the caller's parent, so folder nodes chosen for
                    // the previous entry do not carry over.
                    currentParent = parent;
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        // Runs before anything is written, so a rejected name or a breached limit
                        // stops the whole archive.
                        ValidateArchiveEntry(entry.FullName, extractPath, entry.Length, entry.CompressedLength);
                        string fileName;
                        if (settings.ZipFileHandling == ZipFileHandlingSettings.Flatten)
                        {
                            // The last segment is the file name, so the loop stops one short. For
                            // "docs/2024/a.pdf" it walks "docs" and then "2024", reusing an export
                            // document with that original name or creating a folder node.
                            string[] folders = entry.FullName.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < folders.Length - 1; i++)
                            {
                                var exportdocument = currentParent.ExportDocuments.FirstOrDefault(p => p.OriginalFileName.Equals(folders[i]));
                                if (exportdocument == null)
                                {
                                    var curFol = new WorkflowDocument(folders[i], folders[i]) { OriginType = OriginTypes.Folder, Parent = currentParent };
                                    currentParent.Children.Add(curFol);
                                    currentParent = curFol;
                                }
                                else
                                {
                                    currentParent = exportdocument;
                                }
                            }
                        }
                        // The target name is the next child number plus the entry's extension.
                        // With two children already present, "a.pdf" becomes "3.pdf" in
                        // extractPath before ReplaceExtension is applied.
                        fileName = settings.ReplaceExtension(Path.Combine(extractPath, Convert.ToString(currentParent.Children.Count + 1) + Path.GetExtension(entry.Name)));
                        var newFileName = StringHelper.CleanFileName(entry.FullName);
                        var entryName = StringHelper.CleanFileName(entry.Name);


                        using (var entryStream = entry.Open())
                        {
                            // The entry is also copied under its cleaned full name. The
                            // containment test repeats on the cleaned name, because cleaning may
                            // change the path that ValidateArchiveEntry approved.
                            var destinationPath = Path.GetFullPath(Path.Combine(extractPath, newFileName));
                            var rootPath = Path.GetFullPath(extractPath);
                            if (!IsPathWithinDirectory(rootPath, destinationPath))
                            {
                                throw CreateUnsafeEntryException(entry.FullName);
                            }

                            // Creates any subfolders the entry's path needs before the file stream
                            // is opened.
                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                            using (var exportstream = new FileStream(destinationPath, FileMode.Create))
                            {
                                entryStream.CopyTo(exportstream);
                            }
                        }
                        // ProcessFile receives the ZipArchiveEntry itself, so it extracts to the
                        // numbered fileName.
                        count += ProcessFile(extractPath, currentParent, settings, newFileName, entryName, fileName, entry);
                    }

                }
            }
            return count;
        }

        /// <summary>
        /// Returns 0 without throwing only when the native library cannot be linked; ExtractZip
        /// treats that as the signal to try Aspose.Zip.
        /// </summary>
        private int ExtractZip7ZAndRar(string zipFile, string extractToPath, IBaseContentSettings settings, WorkflowDocument parent)
        {
            ResetArchiveAccounting();
            var count = 0;
            var finished = false;
            var newLocation = Path.Combine(Path.GetDirectoryName(zipFile), Path.GetFileNameWithoutExtension(zipFile));
            // The completion flag and progress are cleared before extraction so values from an
            // earlier archive cannot end the wait early.
            _extract7ZipCompleted = false;
            _extract7ZipProgress = 0;



            try
            {
                var dllPath = Find7ZipDllPath();
                if (!string.IsNullOrEmpty(dllPath))
                {
                    SevenZipExtractor.SetLibraryPath(dllPath);
                }
                else
                {
                    throw new FileNotFoundException("7-Zip native library could not be found in any of the expected locations");
                }
            }
            catch (Exception ex)
            {
                // The failure is reported as an error message but not thrown, so the caller can
                // fall back to another engine.
                _progress.Report(new ProgressMessage("Cannot link the 7z.dll: " + ex.Message + ". Falling back to alternative extraction method.", _processId, ProgressTypes.Error));
                return 0;
            }

            using (var extractor = new SevenZipExtractor(zipFile))
            {
                try
                {
                    // Every check runs before extraction starts, so nothing is written from an
                    // archive that fails them.
                    try
                    {
                        foreach (var file in extractor.ArchiveFileData)
                        {
                            if (!file.IsDirectory)
                            {
                                // The compressed size is passed as -1, which makes
                                // ValidateArchiveCompressionRatio skip each entry; the ratio is
                                // instead checked once for the whole archive below.
                                ValidateArchiveEntry(file.FileName, extractToPath, ToInt64(file.Size), -1);
                            }
                        }

                        ValidateArchiveCompressionRatio(zipFile, extractor.UnpackedSize, extractor.PackedSize);
                    }
                    catch (Exception ex)
                    {
                        // The original exception is not attached as the inner exception; only its
                        // message is kept.
                        throw new Exception("Error when checking 7zip/rar file; " + ex.Message);
                    }
                    // Handlers must be attached before BeginExtractArchive so no progress or
                    // completion event is missed; the finally block detaches them again.
                    extractor.Extracting += extractor_Extracting;
                    extractor.ExtractionFinished += extractor_ExtractionFinished;
                    extractor.BeginExtractArchive(extractToPath);

                    var lastProgAmount = 0;
                    var lastProgCounter = 0;
                    // Polls once per second. If the percentage stays the same for 10 polls in a
                    // row, about 10 seconds, extraction is treated as hung and an exception is
                    // thrown.
                    do
                    {
                        Task.Delay(1000).Wait();
                        if (lastProgAmount == _extract7ZipProgress)
                        {
                            lastProgCounter++;
                            if (lastProgCounter == 10)
                            {
                                throw new Exception("Unzip of 7zip/rar file interrupted");
                            }
                        }
                        else
                        {
                            lastProgCounter = 0;
                            lastProgAmount = _extract7ZipProgress;
                        }

                        // The flag is tested after the stall check, so the loop exits on the first
                        // poll that sees completion.
                        if (_extract7ZipCompleted)
                        {
                            finished = true;
                        }

                    } while (!finished);
                }
                finally
                {
                    extractor.Extracting -= extractor_Extracting;
                    extractor.ExtractionFinished -= extractor_ExtractionFinished;
                }
            }

            // Only after a completed run are the files on disk collected from extractToPath into
            // documents.
            if (finished)
            {
                count = GetAll7ZipAndRarFiles(newLocation, settings, parent, extractToPath);
            }
            return count;
        }


        /// <summary>
        /// Raised by SevenZipExtractor when extraction ends; it only sets the flag that the polling
        /// loop reads.
        /// </summary>
        private void extractor_ExtractionFinished(object sender, EventArgs e)
        {
            _extract7ZipCompleted = true;
        }

        /// <summary>
        /// Stores the percentage for stall detection and forwards it as a progress message.
        /// </summary>
        private void extractor_Extracting(object sender, ProgressEventArgs e)
        {
            _extract7ZipProgress = e.PercentDone;
            _progress.Report(new ProgressMessage("Perc: " + e.PercentDone, _processId));
        }


        /// <summary>
        /// Walks every file extracted under exportPath, subfolders included, and adds each one
        /// through ProcessFile. Returns 0 when exportPath does not exist.
        /// </summary>
        private int GetAll7ZipAndRarFiles(string location, IBaseContentSettings settings, WorkflowDocument parent, string exportPath)
        {
            var count = 0;
            if (!Directory.Exists(exportPath))
            {
                return count;
            }
            // Files come from the disk rather than the archive listing, so the containment check
            // is repeated on each real path.
            var filesToProcess = Directory.EnumerateFiles(exportPath, "*", SearchOption.AllDirectories);
            foreach (var ofile in filesToProcess)
            {
                // Return to the workflow's root folder for each extracted file. Files may come from
                // different archive folders, so the previous file's path must not affect this file.
                var currentParent = parent;
                var file = Path.GetFullPath(ofile);
                var rootPath = Path.GetFullPath(exportPath);
                if (!IsPathWithinDirectory(rootPath, file))
                {
                    throw CreateUnsafeEntryException(ofile);
                }

                if (settings.ZipFileHandling == ZipFileHandlingSettings.Flatten)
                {
                    var relativeFile = Path.GetRelativePath(exportPath, file);
                    // Only the directory part of the relative path is split, so every segment is a
                    // folder. "x/y/f.txt" gives ["x", "y"], and a file at the root gives none.
                    var folders = Path.GetDirectoryName(relativeFile)?.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
                    for (var i = 0; i < folders.Length; i++)
                    {
                        var exportdocument = currentParent.ExportDocuments.FirstOrDefault(p => p.OriginalFileName.Equals(folders[i]));
                        if (exportdocument == null)
                        {
                            currentParent.Children.Add(new WorkflowDocument(folders[i], folders[i]) { OriginType = OriginTypes.Folder, Parent = currentParent });
                            currentParent = currentParent.Children.Last();
                        }
                        else
                        {
                            currentParent = exportdocument;
                        }
                    }
                }
                // The file name is cleaned but the folder part of the extracted path is kept,
                // because ProcessFile moves the file from this location.
                var newFileName = Path.Combine(Path.GetDirectoryName(ofile), StringHelper.CleanFileName(Path.GetFileName(ofile)));
                var fileName = settings.ReplaceExtension(Path.Combine(exportPath, Convert.ToString(currentParent.Children.Count + 1) + Path.GetExtension(newFileName)));
                var entryName = newFileName;

                // The entry is passed as a string, which tells ProcessFile to move the existing
                // file instead of extracting it.
                count += ProcessFile(exportPath, currentParent, settings, newFileName, entryName, fileName, newFileName);
            }

            return count;
        }

        /// <summary>
        /// Fallback engine for 7z content. An archive that will not open is skipped when the file
        /// is 1024 bytes or smaller, and rejected when it is larger.
        /// </summary>
        private int ExtractZipAspose(string zipFile, string extractPath, IBaseContentSettings settings, WorkflowDocument parent)
        {
            ResetArchiveAccounting();
            var currentParent = parent;
            var count = 0;
            SevenZipArchive archive;


            try
            {
                archive = new SevenZipArchive(zipFile);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException or NullReferenceException)
            {
                // Aspose.Zip reports "does not appear" with NullReferenceException for empty archives
                var fileLength = new FileInfo(zipFile).Length;
                // Failures on files of 1024 bytes or less are taken as an empty archive and
                // reported as a normal message, not as an error.
                if (fileLength <= 1024)
                {
                    _progress.Report(new ProgressMessage("Archive appears to be empty, skipping: " + Path.GetFileName(zipFile), _processId, ProgressTypes.Normal));
                    return 0;
                }
                // The original exception is kept as the inner exception.
                throw new InvalidDataException("Archive '" + Path.GetFileName(zipFile) + "' could not be opened by any extraction engine: " + ex.Message, ex);
            }

            // The archive is created before this block, inside the try, so the using statement
            // disposes it on every path out of the loop.
            using (archive)
            {
                foreach (var entry in archive.Entries)
                {
                    currentParent = parent;

                    if (!entry.IsDirectory)
                    {
                        // Here both sizes are known, so the per-entry ratio check applies, unlike
                        // on the native 7-Zip route.
                        ValidateArchiveEntry(entry.Name, extractPath, ToInt64(entry.UncompressedSize), ToInt64(entry.CompressedSize));

                        string fileName;
                        if (settings.ZipFileHandling == ZipFileHandlingSettings.Flatten)
                        {
                            // Empty segments are not removed, unlike on the ZIP route, so a
                            // doubled slash yields a folder node with an empty name.
                            string[] folders = entry.Name.Split('/');
                            for (int i = 0; i < folders.Count() - 1; i++)
                            {
                                var exportdocument = currentParent.ExportDocuments.FirstOrDefault(p => p.OriginalFileName.Equals(folders[i]));
                                if (exportdocument == null)
                                {
                                    currentParent.Children.Add(new WorkflowDocument(folders[i], folders[i]) { OriginType = OriginTypes.Folder, Parent = currentParent });
                                    currentParent = currentParent.Children.Last();
                                }
                                else
                                {
                                    currentParent = exportdocument;
                                }
                            }

                        }
                        // Numbering works as in ExtractZipMs: the next child count plus the
                        // extension of the cleaned entry name.
                        fileName = settings.ReplaceExtension(Path.Combine(extractPath, Convert.ToString(currentParent.Children.Count + 1) + Path.GetExtension(
                            StringHelper.CleanFileName(entry.Name) 
                            )));
                        var extractFileName = StringHelper.CleanFileName(entry.Name);

                        // Passing the Aspose entry object makes ProcessFile choose the plain or
                        // the password-protected extraction branch.
                        count += ProcessFile(extractPath, currentParent, settings, extractFileName, extractFileName, fileName, entry);
                    }

                }
                return count;
            }
        }

        /// <summary>
        /// Returns 1 when the file was added under parent and 0 when it was skipped. The runtime
        /// type of entry selects how the file reaches newFileName: ZipArchiveEntry, string path,
        /// plain or encrypted Aspose entry.
        /// </summary>
        private int ProcessFile(string extractPath, WorkflowDocument parent, IBaseContentSettings settings, string entryFileNameFull, string entryFileName, string newFileName, object entry)
        {
            var count = 0;
            // Mail files with these extensions count as supported even when the content settings
            // do not list them.
            var nestedProcessExtensions = new[] { ".msg", ".eml" };
            var entryFileNameForCheck = StringHelper.CleanFileName(entryFileNameFull);
            var entryFileNameOnlyForCheck = StringHelper.CleanFileName(Path.GetFileName(entryFileName));
            // The extension keeps its dot and is lowercased, for example ".pdf";
            // IsSupportedArchiveExtension strips the dot again.
            var entryExtensionForCheck = StringHelper.CleanFileName(Path.GetExtension(entryFileNameFull).ToLower());
            // Empty when the full name has no folder part; otherwise the cleaned folder part is
            // stored on the document.
            var entryRelativePath = string.IsNullOrWhiteSpace(Path.GetDirectoryName(entryFileNameFull))
                ? string.Empty
                : StringHelper.CleanFileName(Path.GetDirectoryName(entryFileNameFull));

            //Supported type
            var isSupportedType = !settings.IsIgnoredFileFormat(entryFileNameForCheck) && (settings.IsValidContent(entryFileNameForCheck) || nestedProcessExtensions.Contains(entryExtensionForCheck));
            var importUnsupported = false;

            //Not supported type, don't care
            if (!isSupportedType && !IsSupportedArchiveExtension(entryExtensionForCheck))
            {
                switch (settings.UnsupportedContentLogic)
                {
                    case UnsupportedContentLogics.Ignore:
                        _progress.Report(new ProgressMessage("\t\tIgnoring zipped file: " + entryFileNameFull, _processId, ProgressTypes.Normal));
                        return count;
                    case UnsupportedContentLogics.ThrowError:
                        throw new UnsupportedTypeException("Unsupported type " + entryFileNameFull);
                    case UnsupportedContentLogics.ImportAll:
                        _progress.Report(new ProgressMessage("Setting zipped file for import (Unsupported type): " + entryFileNameFull, _processId, ProgressTypes.Normal));
                        importUnsupported = true;
                        break;
                    // Any other setting value skips the file silently and returns 0.
                    default:
                        return count;
                }
            }

            // "_0" is appended until the name is free: when "3.pdf" exists the file becomes
            // "3_0.pdf", and then "3_0_0.pdf" if that exists too.
            while (File.Exists(newFileName))
            {
                newFileName = Path.Combine(Path.GetDirectoryName(newFileName),
                    Path.GetFileNameWithoutExtension(newFileName) + "_0" + Path.GetExtension(newFileName));
            }

            if (entry is ZipArchiveEntry)
            {
                _progress.Report(new ProgressMessage("Extracting: " + entryFileNameForCheck, _processId, ProgressTypes.Normal));
                ((ZipArchiveEntry)entry).ExtractToFile(newFileName);
                parent.Children.Add(new WorkflowDocument(entryFileNameOnlyForCheck, newFileName) { Parent = parent, OriginalRelativePath = entryRelativePath });
                count++;
            }

            // The string branch moves the file already on disk; importUnsupported only decides
            // whether a progress message is written here.
            if (entry is string)
            {
                if (importUnsupported)
                {
                    _progress.Report(new ProgressMessage("Extracting: " + entry, _processId, ProgressTypes.Normal));
                }
                File.Move(entryFileNameFull, newFileName);
                parent.Children.Add(new WorkflowDocument(entryFileNameOnlyForCheck, newFileName) { Parent = parent, OriginalRelativePath = entryRelativePath });
                count++;
            }


            //Aspose.Zip
            if (entry is SevenZipArchiveEntryPlain)
            {
                ((SevenZipArchiveEntry)entry).Extract(newFileName);
                parent.Children.Add(new WorkflowDocument(entryFileNameOnlyForCheck, newFileName) { Parent = parent, OriginalRelativePath = entryRelativePath });
                count++;
            }

            // Tries each configured password in order. An error whose message mentions "password",
            // in any case, moves on to the next one, and any other error is rethrown at once.
            if (entry is SevenZipArchiveEntryEncrypted)
            {
                var extracted = false;
                foreach (var password in settings.ZipFilePassWords)
                {
                    try
                    {
                        _progress.Report(new ProgressMessage("Extracting (pw): " + entryFileNameForCheck, _processId, ProgressTypes.Normal));
                        ((SevenZipArchiveEntry)entry).Extract(newFileName, password);
                        extracted = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (!ex.Message.ToLower().Contains("password"))
                        {
                            throw;
                        }
                    }
                }
                // This also fires when no passwords are configured, because the loop never runs.
                if (!extracted)
                {
                    throw new InvalidDataException("No configured password could extract: " + entryFileNameForCheck);
                }
                parent.Children.Add(new WorkflowDocument(entryFileNameOnlyForCheck, newFileName) { Parent = parent, OriginalRelativePath = entryRelativePath });
                count++;
            }

            return count;
        }

        /// <summary>
        /// Must run at the start of each engine so that the limits apply to one archive at a time;
        /// the Aspose fallback resets again after the native 7-Zip attempt.
        /// </summary>
        private void ResetArchiveAccounting()
        {
            _archiveEntryCount = 0;
            _archiveTotalExtractedBytes = 0;
        }

        /// <summary>
        /// Throws InvalidDataException for an unsafe name or a breached limit, and each call also
        /// counts as one entry toward MaxEntries.
        /// </summary>
        private void ValidateArchiveEntry(string entryName, string extractPath, long uncompressedBytes, long compressedBytes)
        {
            if (IsUnsafeEntryName(entryName))
            {
                throw CreateUnsafeEntryException(entryName);
            }

            // Resolves the entry against the extraction folder so that names which escape it, even
            // after normalisation, are refused.
            var destinationPath = Path.GetFullPath(Path.Combine(extractPath, entryName));
            if (!IsPathWithinDirectory(extractPath, destinationPath))
            {
                throw CreateUnsafeEntryException(entryName);
            }

            ValidateArchiveEntryLimits(entryName, uncompressedBytes, compressedBytes);
        }

        /// <summary>
        /// Raises the running totals first and then tests them, so the entry that crosses a limit
        /// is the one rejected.
        /// </summary>
        private void ValidateArchiveEntryLimits(string entryName, long uncompressedBytes, long compressedBytes)
        {
            // Unknown or negative sizes count as zero bytes and so pass the size limits.
            if (uncompressedBytes < 0)
            {
                uncompressedBytes = 0;
            }

            _archiveEntryCount++;
            if (_limits.MaxEntries > 0 && _archiveEntryCount > _limits.MaxEntries)
            {
                throw new InvalidDataException($"Archive exceeds the maximum entry count of {_limits.MaxEntries}");
            }

            if (_limits.MaxEntryBytes > 0 && uncompressedBytes > _limits.MaxEntryBytes)
            {
                throw new InvalidDataException($"Archive entry '{entryName}' exceeds the maximum uncompressed size of {_limits.MaxEntryBytes} bytes");
            }

            // The checked addition throws OverflowException instead of wrapping to a negative
            // total.
            _archiveTotalExtractedBytes = checked(_archiveTotalExtractedBytes + uncompressedBytes);
            if (_limits.MaxTotalExtractedBytes > 0 && _archiveTotalExtractedBytes > _limits.MaxTotalExtractedBytes)
            {
                throw new InvalidDataException($"Archive exceeds the maximum total uncompressed size of {_limits.MaxTotalExtractedBytes} bytes");
            }

            ValidateArchiveCompressionRatio(entryName, uncompressedBytes, compressedBytes);
        }

        /// <summary>
        /// Skips the check when the limit is off or either size is unknown or zero uncompressed.
        /// With a limit of 100, an entry of 1,000,000 bytes packed into 5,000 gives a ratio of 200
        /// and is rejected.
        /// </summary>
        private void ValidateArchiveCompressionRatio(string entryName, long uncompressedBytes, long compressedBytes)
        {
            if (_limits.MaxCompressionRatio <= 0 || uncompressedBytes <= 0 || compressedBytes < 0)
            {
                return;
            }

            // A zero compressed size with a positive uncompressed size cannot give a finite ratio
            // and is rejected outright.
            if (compressedBytes == 0 || (double)uncompressedBytes / compressedBytes > _limits.MaxCompressionRatio)
            {
                throw new InvalidDataException($"Archive entry '{entryName}' exceeds the maximum compression ratio of {_limits.MaxCompressionRatio}");
            }
        }

        /// <summary>
        /// Clamps unsigned sizes above long.MaxValue to long.MaxValue so they still fail size
        /// limits instead of turning negative.
        /// </summary>
        private static long ToInt64(ulong value)
            => value > long.MaxValue ? long.MaxValue : (long)value;


        /// <summary>
        /// The root gets a trailing separator first, so "/data/out" does not match
        /// "/data/output/x". The root path itself, without that separator, is not counted as
        /// inside.
        /// </summary>
        public static bool IsPathWithinDirectory(string rootPath, string candidatePath)
        {
            var normalizedRootPath = NormalizeDirectoryRoot(rootPath);
            var normalizedCandidatePath = Path.GetFullPath(candidatePath);
            var comparison = GetPathComparison();

            return normalizedCandidatePath.StartsWith(normalizedRootPath, comparison);
        }

        private static string NormalizeDirectoryRoot(string path)
        {
            var normalizedPath = Path.GetFullPath(path);
            if (!normalizedPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                !normalizedPath.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                normalizedPath += Path.DirectorySeparatorChar;
            }

            return normalizedPath;
        }

        /// <summary>
        /// Windows paths are compared without regard to case; other systems compare exactly.
        /// </summary>
        private static StringComparison GetPathComparison()
        {
            return OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
        }

        /// <summary>
        /// Rejects names that start with a slash, names with a drive prefix such as "C:/", and
        /// names with any unsafe segment. Backslashes are treated as slashes first.
        /// </summary>
        private static bool IsUnsafeEntryName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return false;
            }

            var normalizedName = fullName.Replace('\\', '/');
            if (normalizedName.StartsWith('/'))
            {
                return true;
            }

            if (normalizedName.Length >= 3 && char.IsLetter(normalizedName[0]) && normalizedName[1] == ':' && (normalizedName[2] == '/' || normalizedName[2] == '\\'))
            {
                return true;
            }

            // Empty segments from "a//b" pass IsUnsafePathPart, because trimming leaves their
            // length unchanged.
            var pathParts = normalizedName.Split('/');
            return pathParts.Any(IsUnsafePathPart);
        }

        private static bool IsUnsafePathPart(string part)
        {
            if (part == "." || part == "..")
            {
                return true;
            }

            // A segment ending in spaces or dots is refused: "a." and "..." both lose characters
            // when trimmed, so the lengths differ.
            var normalizedPart = part.TrimEnd(' ', '.');
            return normalizedPart == "." || normalizedPart == ".." || normalizedPart.Length != part.Length;
        }

        /// <summary>
        /// Records the name in RejectedEntries and returns the exception for the caller to throw.
        /// </summary>
        private InvalidDataException CreateUnsafeEntryException(string entryName)
        {
            RejectedEntries.Add(entryName);
            return new InvalidDataException("Archive contains an unsafe entry path: " + entryName);
        }


        /// <summary>
        /// Builds candidate paths in order: entry, executing and calling assembly folders, the
        /// current directory, then the base directory, each with its "x64" subfolder first, and
        /// finally common install folders for the OS. Distinct drops repeats and keeps the first
        /// position of each path.
        /// </summary>
        private string Find7ZipDllPath()
        {
            // The library name follows the OS: "7z.dll", "7z.dylib" or "7z.so".
            string dllName = OperatingSystem.IsWindows() ? "7z.dll" : 
                            OperatingSystem.IsMacOS() ? "7z.dylib" : "7z.so";

            var searchPaths = new List<string>();

            // Try multiple approaches to find the path
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                var entryLocation = Path.GetDirectoryName(entryAssembly.Location);
                if (!string.IsNullOrEmpty(entryLocation))
                {
                    searchPaths.Add(Path.Combine(entryLocation, "x64", dllName));
                    searchPaths.Add(Path.Combine(entryLocation, dllName));
                }
            }

            // Try executing assembly location
            var executingAssembly = Assembly.GetExecutingAssembly();
            var executingLocation = Path.GetDirectoryName(executingAssembly.Location);
            if (!string.IsNullOrEmpty(executingLocation))
            {
                searchPaths.Add(Path.Combine(executingLocation, "x64", dllName));
                searchPaths.Add(Path.Combine(executingLocation, dllName));
            }

            // Try calling assembly location
            var callingAssembly = Assembly.GetCallingAssembly();
            var callingLocation = Path.GetDirectoryName(callingAssembly.Location);
            if (!string.IsNullOrEmpty(callingLocation))
            {
                searchPaths.Add(Path.Combine(callingLocation, "x64", dllName));
                searchPaths.Add(Path.Combine(callingLocation, dllName));
            }

            // Try current directory
            var currentDir = Directory.GetCurrentDirectory();
            searchPaths.Add(Path.Combine(currentDir, "x64", dllName));
            searchPaths.Add(Path.Combine(currentDir, dllName));

            // Try base directory
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDirectory))
            {
                searchPaths.Add(Path.Combine(baseDirectory, "x64", dllName));
                searchPaths.Add(Path.Combine(baseDirectory, dllName));
            }

            // Try common 7z installation paths
            if (OperatingSystem.IsWindows())
            {
                searchPaths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip", dllName));
            }
            else if (OperatingSystem.IsLinux())
            {
                searchPaths.Add("/usr/lib/p7zip/7z.so");
                searchPaths.Add("/usr/lib/x86_64-linux-gnu/7z.so");
                searchPaths.Add("/usr/lib/aarch64-linux-gnu/7z.so");
            }
            else if (OperatingSystem.IsMacOS())
            {
                searchPaths.Add("/usr/local/lib/7z.dylib");
                searchPaths.Add("/opt/homebrew/lib/7z.dylib");
            }

            // Check each path
            foreach (var path in searchPaths.Distinct())
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // A null result makes ExtractZip7ZAndRar throw FileNotFoundException, which it catches
            // and reports before returning 0.
            return null;
        }
    }
}
