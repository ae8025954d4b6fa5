/*
 * Opens a presentation with Aspose.Slides and, depending on the context's mode, removes the VBA
 * project, deletes OLE object frames, and clears click hyperlinks whose external URL the HTML
 * sanitizer flags as dangerous. Each stage runs only if the mode is at least its threshold. Any
 * change sets a shared flag. Only when that flag is set is the presentation saved as a new
 * "_san.pptx" file next to the original, and that path is returned; otherwise the original path is
 * returned. All progress and errors go through the shared SanitizationContext, which also seeds
 * the HtmlSanitizer used for URL checks.
 */
using Aspose.Slides;
using Aspose.Slides.Export;
using static Brateria.Enterprise.Common.FileSanitizer;

namespace Brateria.Enterprise.Common.FileSanitizers
{
    /// <summary>
    /// Sanitization strategy for PowerPoint presentations.
    /// </summary>
    public sealed class PresentationSanitizer : IFileSanitizerStrategy
    {
        /// <summary>
        /// Supplies the mode that gates each stage and the progress sink for every report; the same
        /// instance is handed to the HtmlSanitizer.
        /// </summary>
        private readonly SanitizationContext _ctx;
        private readonly HtmlSanitizer _htmlSanitizer;

        internal PresentationSanitizer(SanitizationContext ctx)
        {
            _ctx = ctx;
            // Used here only for IsDangerousHref on hyperlink URLs, so URL rules stay consistent
            // with the HTML strategy.
            _htmlSanitizer = new HtmlSanitizer(ctx);
        }

        /// <summary>
        /// Delegates straight to SanitizePresentation, so the return value and exception behaviour
        /// are identical.
        /// </summary>
        public string Sanitize(string filePath)
        {
            // Wrapping the internal logic into the interface contract
            return SanitizePresentation(filePath);
        }

        /// <summary>
        /// Sanitizes a PowerPoint presentation file by removing macros, embedded objects
        /// and dangerous hyperlinks.
        /// </summary>
        /// <param name="fileName">Path to the presentation file to sanitize</param>
        /// <returns>Path to sanitized presentation file (or original if no sanitization needed)</returns>
        public string SanitizePresentation(string fileName)
        {
            // The outer handler also catches the argument and file-existence checks below, reports
            // them with the file name, and then rethrows.
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentException("Filename cannot be null or empty", nameof(fileName));
                }

                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException("Presentation file not found: " + fileName);
                }

                // This check only reports and never skips. Sanitizing "deck_san.pptx" again writes
                // "deck_san_san.pptx".
                if (Path.GetFileName(fileName).Contains("_san"))
                {
                    _ctx.Report("Presentation name suggests prior sanitization; sanitizing again: " + fileName);
                }

                bool sanitized = false;

                // The output is always .pptx whatever the input extension, so "C:\in\deck.ppt"
                // becomes "C:\in\deck_san.pptx". The temp folder is used only when no directory
                // can be derived.
                string? outputPath = Path.Combine(
                    Path.GetDirectoryName(fileName) ?? Path.GetTempPath(),
                    Path.GetFileNameWithoutExtension(fileName) + "_san.pptx");

                _ctx.Report($"Starting sanitization of presentation: {fileName} (Mode: {_ctx.Mode})");
                
                // With mode None the file is never opened, and the original path comes back
                // unchanged.
                if (_ctx.Mode == SanitationModes.None)
                {
                    _ctx.Report("Sanitization mode is None, skipping all sanitization for presentation: " + fileName);
                    return fileName;
                }

                // The using block disposes the presentation on every exit, including the return
                // after a successful save.
                using (var presentation = new Presentation(fileName))
                {
                    // Remove macros/VBA
                    if (_ctx.Mode >= SanitationModes.Low)
                    {
                        try
                        {
                            // Unlike the later stages, a failure here is rethrown, so the whole
                            // sanitization aborts and the outer handler reports it a second time.
                            if (presentation.VbaProject != null)
                            {
                                presentation.VbaProject = null;
                                sanitized = true;
                                _ctx.Report("Removed macros from the presentation.");
                            }
                        }
                        catch (Exception ex2)
                        {
                            _ctx.Report("Error removing VBA project: " + ex2.Message, Structures.ProgressTypes.Error);
                            throw;
                        }
                    }

                    // Remove embedded objects
                    if (_ctx.Mode >= SanitationModes.Low)
                    {
                        try
                        {
                            int objectsRemoved = 0;

                            foreach (ISlide slide in presentation.Slides)
                            {
                                if (slide?.Shapes != null)
                                {
                                    // Walking indices from high to low keeps removals from
                                    // shifting shapes not yet visited. With three shapes, removing
                                    // index 2 leaves indices 0 and 1 intact.
                                    for (int shapeIndex = slide.Shapes.Count - 1; shapeIndex >= 0; shapeIndex--)
                                    {
                                        // A failure on one shape is reported, and the loop moves
                                        // on to the next index.
                                        try
                                        {
                                            IShape shape = slide.Shapes[shapeIndex];

                                            if (shape is OleObjectFrame)
                                            {
                                                // Remove any OLE embedded object
                                                slide.Shapes.Remove(shape);
                                                objectsRemoved++;
                                                sanitized = true;
                                            }
                                        }
                                        catch (Exception shapeEx)
                                        {
                                            _ctx.Report($"Error processing shape on slide {slide.SlideNumber}: {shapeEx.Message}", Structures.ProgressTypes.Error);
                                        }
                                    }
                                }
                            }

                            if (objectsRemoved > 0)
                            {
                                _ctx.Report($"Removed {objectsRemoved} embedded object(s) from presentation.");
                            }
                        }
                        catch (Exception ex3)
                        {
                            // Errors in this stage are reported and swallowed. The hyperlink stage
                            // still runs, and removals already made still trigger a save.
                            _ctx.Report("Error processing embedded objects: " + ex3.Message, Structures.ProgressTypes.Error);
                        }
                    }

                    // Remove dangerous hyperlinks
                    if (_ctx.Mode >= SanitationModes.Medium)
                    {
                        try
                        {
                            foreach (ISlide slide in presentation.Slides)
                            {
                                if (slide?.Shapes == null) continue;

                                foreach (IShape shape in slide.Shapes)
                                {
                                    try
                                    {
                                        // Only AutoShape text frames are inspected; hyperlinks on
                                        // any other shape type are left untouched.
                                        if (shape is not AutoShape autoShape || autoShape.TextFrame?.Paragraphs == null) continue;

                                        foreach (IParagraph paragraph in autoShape.TextFrame.Paragraphs)
                                        {
                                            if (paragraph?.Portions == null) continue;

                                            foreach (IPortion portion in paragraph.Portions)
                                            {
                                                IHyperlink? hyperlink = portion?.PortionFormat?.HyperlinkClick;
                                                
                                                if (hyperlink != null)
                                                {
                                                    string? url = null;
                                                    // If reading ExternalUrl throws, url stays null and
                                                    // the hyperlink is kept.
                                                    try { url = hyperlink.ExternalUrl; } catch { }

                                                    // Only HyperlinkClick is examined, and links with an
                                                    // empty or missing external URL are never removed.
                                                    if (!string.IsNullOrEmpty(url) && _htmlSanitizer.IsDangerousHref(url))
                                                    {
                                                        // portion cannot be null here because hyperlink was
                                                        // read through it and is non-null.
                                                        portion!.PortionFormat.HyperlinkClick = null;
                                                        sanitized = true;
                                                        _ctx.Report($"Removed dangerous hyperlink on slide {slide.SlideNumber}: {url}");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception shapeEx)
                                    {
                                        _ctx.Report($"Error processing shape on slide {slide.SlideNumber}: {shapeEx.Message}", Structures.ProgressTypes.Error);
                                    }
                                }
                            }
                        }
                        catch (Exception ex4)
                        {
                            _ctx.Report("Error evaluating hyperlinks: " + ex4.Message, Structures.ProgressTypes.Error);
                        }
                    }

                    // Save only if we made changes
                    if (sanitized)
                    {
                        // The save is reached only when some stage changed the presentation. A
                        // save failure is rethrown rather than falling back to the original path.
                        try
                        {
                            presentation.Save(outputPath, SaveFormat.Pptx);
                            _ctx.Report("Sanitized presentation saved to: " + outputPath);
                            return outputPath;
                        }
                        catch (Exception ex5)
                        {
                            _ctx.Report("Error saving sanitized presentation: " + ex5.Message, Structures.ProgressTypes.Error);
                            throw;
                        }
                    }
                }

                // This is reached when the mode is above None but no stage made a change, so no
                // output file is written.
                _ctx.Report("No sanitization needed for presentation: " + fileName);
                return fileName;
            }
            catch (Exception ex)
            {
                // Rethrowing with "throw" keeps the original exception and stack trace for the
                // caller.
                _ctx.Report("Error sanitizing presentation '" + fileName + "': " + ex.Message, Structures.ProgressTypes.Error);
                throw;
            }
        }
    }
}
