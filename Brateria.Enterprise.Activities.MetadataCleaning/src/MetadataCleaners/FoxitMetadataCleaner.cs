/*
 * Cleans PDFs with the Foxit SDK in two passes. Under one shared lock, Clean (or
 * PrepareForAsposeCleaning, which skips the metadata step) loads the file, strips or disarms
 * annotations according to the settings, adjusts document metadata and saves to outputPath.
 * Outside the lock, SanitizeResidualEmailPayloads reads that saved file as raw bytes, blanks email
 * data left in link-action and annotation literal strings, and writes it back. It then checks that
 * the result still opens in Foxit and Aspose.Pdf and holds no such payloads; on any failure the
 * pre-sanitization bytes are restored and an exception is thrown.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using foxit;
using foxit.common;
using foxit.pdf;
using foxit.pdf.annots;
using Brateria.Enterprise.Activities.MetadataCleaning.Helpers;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners
{
    internal class FoxitMetadataCleaner
    {
        /// <summary>
        /// Static, so every FoxitMetadataCleaner instance shares it; all loading, editing and
        /// saving in Clean and PrepareForAsposeCleaning runs under this one lock, one document at a
        /// time.
        /// </summary>
        private static readonly object _metadataLock = new();
        private static readonly Regex _emailAddressRegex = new(
            @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex _uriContextEmailRegex = new(
            @"\b(?:URL|URI)\b\s*:?\s*[A-Z0-9._%+\-]{2,}@[A-Z0-9\-]{2,}\.[A-Z]{2,3}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// True when a payload begins, after optional whitespace, with mailto:, whether or not a
        /// full address follows.
        /// </summary>
        private static readonly Regex _mailtoPayloadRegex = new(
            @"^\s*mailto:",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Extracts the email <b>address</b> that directly follows <c>mailto:</c> in a link action.
        /// Other email-shaped strings inside link actions are not collected. Requires two or more
        /// letters after the final dot. Deliberately independent of the user's <b>removal words</b> so that
        /// unrelated emails stay intact.
        /// </summary>
        private static readonly Regex _mailtoEmailExtractRegex = new(
            @"(?i)mailto:\s*(?<addr>[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex _linkActionLiteralStringRegex = new(
            @"/(?<key>URI|JS)\((?<value>(?:\\.|[^)])*)\)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Same literal-string shape for the annotation entries Contents, T, Subj, NM and TU, which
        /// are scanned only when annotations are removed.
        /// </summary>
        private static readonly Regex _annotationLiteralStringRegex = new(
            @"/(?<key>Contents|T|Subj|NM|TU)\((?<value>(?:\\.|[^)])*)\)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the page count read before any change. The value is captured inside the lock but
        /// returned only after sanitization, which can throw and so prevent the return.
        /// </summary>
        public int Clean(string filePath, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns, ConcurrentBag<string> log)
        {
            int pageCount;

            lock (_metadataLock) // Ensure thread safety in case multiple threads use Foxit
            {
                using (var doc = new PDFDoc(filePath))
                {
                    doc.Load(null);

                    pageCount = doc.GetPageCount();

                    // Clean per-page annotations (link actions, attachments and other annotations).
                    CleanAnnotations(doc, settings);

                    using (var metadata = new foxit.pdf.Metadata(doc))
                    {
                        // Producer, Keywords and custom keys are touched only when the document
                        // has metadata; otherwise the file is saved with annotations cleaned and
                        // metadata as it was.
                        if (!metadata.IsEmpty())
                        {
                            // Producer is replaced with settings.ProducerAlt without going through
                            // PropertyCleaner, and the change is not logged.
                            var alt = new WStringArray();
                            alt.Add(settings.ProducerAlt);
                            metadata.SetValues("Producer", alt);

                            // Only CleanAlways is honored for PDF keywords here. The loop stops at
                            // the first non-whitespace entry, logs Keywords once and replaces the
                            // whole list with a single empty string, so ["", "tax"] becomes [""].
                            if (settings.IsCleanKeywords == CleaningConditions.CleanAlways)
                            {
                                var keywords = metadata.GetValues("Keywords");
                                for (uint i = 0; i < keywords.GetSize(); i++)
                                {
                                    if (!string.IsNullOrWhiteSpace(keywords.GetAt(i)))
                                    {
                                        log.Add("Keywords");
                                        var empty = new WStringArray();
                                        empty.Add("");
                                        metadata.SetValues("Keywords", empty);
                                        break;
                                    }
                                }
                            }

                            // A custom key is kept when its name contains any whitelist entry as a
                            // case-insensitive substring. For example, CreationDate survives
                            // through "Date", while a key named Author is removed. Removed keys
                            // are not logged.
                            if (settings.IsCleanCustomProperties == CleaningConditions.CleanAlways)
                            {
                                var whitelistedKeys = new List<string>
                                {
                                    "lang", "format", "Date", "part",
                                    "DocumentID", "InstanceID", "OriginalDocumentID", "WebStatement", "Producer", "PDFVersion", "SourceModified", "Taal"
                                };

                                var keys = metadata.GetCustomerKeys();

                                for (uint i = 0; i < keys.GetSize(); i++)
                                {
                                    // Remove only if not in whitelist
                                    if (!whitelistedKeys.Any(p => keys.GetAt(i).Contains(p, StringComparison.OrdinalIgnoreCase)))
                                        metadata.RemoveCustomerKey(keys.GetAt(i));
                                }
                            }
                        }
                    }

                    // Saved before the lock is released because SanitizeResidualEmailPayloads
                    // works on this output file, not on the in-memory document.
                    doc.SaveAs(outputPath, (int)(PDFDoc.SaveFlags.e_SaveFlagNoOriginal | PDFDoc.SaveFlags.e_SaveFlagRemoveRedundantObjects));
                }
            }

            // Runs outside the lock and may rewrite outputPath, or restore it and throw.
            SanitizeResidualEmailPayloads(outputPath, settings);

            return pageCount;
        }

        /// <summary>
        /// Does the same annotation and email-payload work as Clean, leaving metadata untouched and
        /// returning no page count.
        /// </summary>
        public void PrepareForAsposeCleaning(string filePath, string outputPath, MetadataCleaningSettings settings)
        {
            lock (_metadataLock)
            {
                using var doc = new PDFDoc(filePath);
                doc.Load(null);

                CleanAnnotations(doc, settings);

                doc.SaveAs(outputPath, (int)(PDFDoc.SaveFlags.e_SaveFlagNoOriginal | PDFDoc.SaveFlags.e_SaveFlagRemoveRedundantObjects));
            }

            SanitizeResidualEmailPayloads(outputPath, settings);
        }

        private static void CleanAnnotations(PDFDoc doc, MetadataCleaningSettings settings)
        {
            // Nothing to do unless at least one of the three annotation options is on, which
            // avoids loading every page.
            if (!settings.IsDisableHyperlinks && !settings.IsRemoveAnnotations && !settings.IsRemoveEmbeddedFiles)
                return;

            for (var pageIndex = 0; pageIndex < doc.GetPageCount(); pageIndex++)
            {
                using var page = doc.GetPage(pageIndex);
                // Walks backwards so removing an annotation does not shift the indexes of those
                // still to be visited.
                for (var annotIndex = page.GetAnnotCount() - 1; annotIndex >= 0; annotIndex--)
                {
                    using var annot = page.GetAnnot(annotIndex);
                    var annotType = annot.GetType();

                    switch (annotType)
                    {
                        // Disabling hyperlinks only strips the link's action and keeps the
                        // annotation; if IsRemoveAnnotations is also on, the annotation itself is
                        // then removed.
                        case Annot.Type.e_Link:
                            if (settings.IsDisableHyperlinks)
                            {
                                using var link = new Link(annot);
                                link.RemoveAction();
                            }

                            if (settings.IsRemoveAnnotations)
                                TryRemoveAnnotation(page, annot);
                            break;
                        // Attachment annotations are removed under either option, so
                        // IsRemoveEmbeddedFiles alone removes them while leaving other
                        // annotations.
                        case Annot.Type.e_FileAttachment:
                            if (settings.IsRemoveEmbeddedFiles || settings.IsRemoveAnnotations)
                                TryRemoveAnnotation(page, annot);
                            break;
                        // Every other annotation type is removed only with IsRemoveAnnotations.
                        default:
                            if (settings.IsRemoveAnnotations)
                                TryRemoveAnnotation(page, annot);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Latin-1 maps each byte to one char and back, so char indexes equal byte offsets.
        /// Blanking by overwriting with spaces keeps the file length and every object offset
        /// unchanged. The pass is skipped when neither hyperlinks nor annotations are being
        /// cleaned, so embedded-file removal alone never triggers it.
        /// </summary>
        private static void SanitizeResidualEmailPayloads(string filePath, MetadataCleaningSettings settings)
        {
            if (!settings.IsDisableHyperlinks && !settings.IsRemoveAnnotations)
                return;

            // originalBytes is kept for the restore in the catch block.
            var originalBytes = File.ReadAllBytes(filePath);
            var content = Encoding.Latin1.GetString(originalBytes);
            // All regexes run on the unchanged content while edits go into this copy, so match
            // indexes point at the same positions in both.
            var sanitized = content.ToCharArray();
            var sanitizationApplied = false;

            // Collect the addresses named by `mailto:` link actions, blank the literal-string payloads
            // of link actions (and of annotation entries when annotations are removed) that contain
            // email data, then blank every other occurrence of the collected addresses in the file.
            var linkActionAddresses = CollectMailtoAddresses(content);
            if (settings.IsDisableHyperlinks || settings.IsRemoveAnnotations)
            {
                sanitizationApplied |= BlankLiteralStringPayloadsContainingEmails(content, sanitized, _linkActionLiteralStringRegex);
            }

            if (settings.IsRemoveAnnotations)
            {
                sanitizationApplied |= BlankLiteralStringPayloadsContainingEmails(content, sanitized, _annotationLiteralStringRegex);
            }

            foreach (var mailtoAddress in linkActionAddresses)
            {
                sanitizationApplied |= BlankAllOccurrences(content, sanitized, mailtoAddress);
            }

            // If nothing changed, the file stays exactly as Foxit saved it and no validation runs.
            if (!sanitizationApplied)
                return;

            var sanitizedBytes = Encoding.Latin1.GetBytes(sanitized);
            try
            {
                // The new bytes are written first. The file must then open in Foxit and Aspose.Pdf
                // and pass the residual-email scan. Any failure in these steps restores
                // originalBytes and is rethrown wrapped in an InvalidOperationException, so the
                // caller gets an error rather than a half-sanitized file.
                File.WriteAllBytes(filePath, sanitizedBytes);
                ValidatePdfReadable(filePath);

                var sanitizedContent = Encoding.Latin1.GetString(File.ReadAllBytes(filePath));
                if (ContainsResidualPlainTextEmails(sanitizedContent, settings))
                    throw new InvalidOperationException("Residual plain-text email data remained in link or annotation payloads after sanitization.");
            }
            catch (Exception ex)
            {
                File.WriteAllBytes(filePath, originalBytes);
                throw new InvalidOperationException(
                    "Failed to safely sanitize residual plain-text email data in PDF link or annotation payloads. The document was restored and must be handled as an error.", ex);
            }
        }

        /// <summary>
        /// Returns the unique set of email addresses that the document exposes
        /// through <c>mailto:</c> link-action URIs.
        /// </summary>
        private static HashSet<string> CollectMailtoAddresses(string content)
        {
            var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match linkMatch in _linkActionLiteralStringRegex.Matches(content))
            {
                var payload = linkMatch.Groups["value"].Value;
                // Several mailto: addresses inside one payload are each collected.
                foreach (Match emailMatch in _mailtoEmailExtractRegex.Matches(payload))
                {
                    var addr = emailMatch.Groups["addr"].Value.Trim();
                    if (!string.IsNullOrEmpty(addr))
                        addresses.Add(addr);
                }
            }
            return addresses;
        }

        /// <summary>
        /// Blanks out every case-insensitive occurrence of an email address in the file.
        /// Returns true when at least one occurrence was blanked.
        /// </summary>
        private static bool BlankAllOccurrences(string content, char[] sanitized, string email)
        {
            var applied = false;
            var searchStart = 0;

            while (true)
            {
                // Ordinal case-insensitive search over the original content; each match index is
                // then applied to sanitized.
                var matchIndex = content.IndexOf(email, searchStart, StringComparison.OrdinalIgnoreCase);
                if (matchIndex < 0)
                    break;

                // A space at the match start means an earlier pass already blanked it, so applied
                // is not set for that match; the search still moves past it.
                if (sanitized[matchIndex] != ' ')
                {
                    for (var index = matchIndex; index < matchIndex + email.Length; index++)
                    {
                        sanitized[index] = ' ';
                    }

                    applied = true;
                }

                // The search resumes after the match, so overlapping occurrences are not found.
                searchStart = matchIndex + email.Length;
            }

            return applied;
        }

        /// <summary>
        /// Blanks the value of every literal-string payload matched by the given regex that contains email data.
        /// Returns true when at least one payload was blanked.
        /// </summary>
        private static bool BlankLiteralStringPayloadsContainingEmails(string content, char[] sanitized, Regex payloadRegex)
        {
            var applied = false;

            foreach (Match payloadMatch in payloadRegex.Matches(content))
            {
                var value = payloadMatch.Groups["value"];
                if (value.Success && ShouldSanitizePayload(value.Value))
                {
                    for (var index = value.Index; index < value.Index + value.Length; index++)
                    {
                        sanitized[index] = ' ';
                    }

                    applied = true;
                }
            }

            return applied;
        }

        /// <summary>
        /// <c>true</c> when plain-text email data is still present in the link-action literal
        /// strings or annotation literal strings the user selected for cleaning. Used as the
        /// post-sanitization guard: bytes outside of the user's selected scope are not examined.
        /// </summary>
        private static bool ContainsResidualPlainTextEmails(string content, MetadataCleaningSettings settings)
        {
            // Uses the same regexes and scope conditions as the blanking step, so a value that was
            // fully blanked, now only spaces, no longer matches and the check passes.
            if (settings.IsDisableHyperlinks || settings.IsRemoveAnnotations)
            {
                foreach (Match linkMatch in _linkActionLiteralStringRegex.Matches(content))
                {
                    if (ShouldSanitizePayload(linkMatch.Groups["value"].Value))
                        return true;
                }
            }

            if (settings.IsRemoveAnnotations)
            {
                foreach (Match annotMatch in _annotationLiteralStringRegex.Matches(content))
                {
                    if (ShouldSanitizePayload(annotMatch.Groups["value"].Value))
                        return true;
                }
            }

            return false;
        }

        private static bool ShouldSanitizePayload(string payload)
        {
            // Any one of three detectors is enough: a leading mailto:, any email-shaped text, or
            // an address after URL or URI.
            return _mailtoPayloadRegex.IsMatch(payload)
                || _emailAddressRegex.IsMatch(payload)
                || _uriContextEmailRegex.IsMatch(payload);
        }

        /// <summary>
        /// If removal fails, the annotation stays in place; its email-bearing literal strings can
        /// still be blanked by the later byte pass when annotations are being removed.
        /// </summary>
        private static void TryRemoveAnnotation(PDFPage page, Annot annotation)
        {
            try
            {
                page.RemoveAnnot(annotation);
            }
            catch (Exception)
            {
                // Removal can be rejected for specific annotation instances; such failures are ignored.
            }
        }

        /// <summary>
        /// Opens the file in Foxit and in Aspose.Pdf and reads the page count in each; an exception
        /// from either propagates to the caller's catch, which restores the original bytes.
        /// </summary>
        private static void ValidatePdfReadable(string filePath)
        {
            using (var doc = new PDFDoc(filePath))
            {
                doc.Load(null);
                _ = doc.GetPageCount();
            }

            using var asposeDoc = new Aspose.Pdf.Document(filePath);
            _ = asposeDoc.Pages.Count;
        }
    }
}
