/*
 * Removes or disables script-capable content in HTML, either from an in-memory string or from a
 * file written back beside the original. SanitizeHtml picks the path. The file path always runs
 * the regex pre-pass PreProcessRawHtml and then parses the result into a DOM for SanitizeHtmlDom.
 * The string path parses directly and uses the regex pass only when parsing yields no document.
 * Both passes share the tiered mode checks of the shared SanitizationContext, and each compares
 * the mode's enum value against Low, Medium and High. Which tiers run together therefore follows
 * the numeric order of SanitationModes.
 */
using Aspose.Html;
using Aspose.Html.Dom;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Sandbox = Aspose.Html.Sandbox;
using static Brateria.Enterprise.Common.FileSanitizer;

namespace Brateria.Enterprise.Common.FileSanitizers
{
    /// <summary>
    /// Handles sanitization of HTML content.
    /// </summary>
    public sealed class HtmlSanitizer
    {
        /// <summary>
        /// Exact attribute names checked one by one with HasAttribute in the DOM pass; an
        /// on-prefixed attribute absent from this list is left by that pass, unlike the regex
        /// pre-pass, which strips any on\w+ attribute.
        /// </summary>
        private static readonly string[] _inlineEventAttributes = new string[]
        {
            "onabort", "onblur", "oncanplay", "oncanplaythrough", "onchange", "onclick", "oncontextmenu",
            "ondblclick", "ondrag", "ondragend", "ondragenter", "ondragleave", "ondragover", "ondragstart",
            "ondrop", "ondurationchange", "onemptied", "onended", "onerror", "onfocus", "oninput", "oninvalid",
            "onkeydown", "onkeypress", "onkeyup", "onload", "onloadeddata", "onloadedmetadata", "onloadstart",
            "onmousedown", "onmousemove", "onmouseout", "onmouseover", "onmouseup", "onmousewheel", "onpause",
            "onplay", "onplaying", "onprogress", "onratechange", "onreadystatechange", "onreset", "onresize",
            "onscroll", "onseeked", "onseeking", "onselect", "onshow", "onstalled", "onsubmit", "onsuspend",
            "ontimeupdate", "ontoggle", "onvolumechange", "onwaiting", "onwheel", "onpointerdown", "onpointerup",
            "onpointermove", "onpointerover", "onpointerout", "onpointerenter", "onpointerleave", "onpointercancel",
            "ongotpointercapture", "onlostpointercapture", "onanimationstart", "onanimationend", "onanimationiteration",
            "ontransitionend", "onformdata", "onbeforeinput"
        };

        /// <summary>
        /// Supplies the mode that gates every tier, the progress reporting used throughout, and
        /// SafeExecute, which wraps the parser calls.
        /// </summary>
        private readonly SanitizationContext _ctx;

        /// <summary>
        /// Internal, so instances are created inside the assembly with a context already set up; no
        /// other state is held, and this class does not change the context.
        /// </summary>
        internal HtmlSanitizer(SanitizationContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// Sanitizes HTML content by removing potentially malicious elements.
        /// </summary>
        public string SanitizeHtml(string htmlContent, bool isFile = false)
        {
            try
            {
                // Empty input is checked before the mode, so it yields an empty string even when
                // the mode is None; for a file call this means an empty path returns an empty
                // string rather than a path.
                if (string.IsNullOrEmpty(htmlContent))
                {
                    _ctx.Report("HTML content is null or empty, returning empty sanitized content");
                    return string.Empty;
                }

                var stopwatchTotal = Stopwatch.StartNew();
                _ctx.Report($"Starting sanitization of HTML content (Mode: {_ctx.Mode})");

                // None returns the input unchanged; when isFile is true that is the path itself,
                // and no _san copy is written.
                if (_ctx.Mode == SanitationModes.None)
                {
                    _ctx.Report("Sanitization mode is None, skipping all sanitization for HTML content");
                    return htmlContent;
                }

                // Every DOM parse in this class uses this configuration with the Scripts sandbox
                // flag set on the parser.
                var config = new Aspose.Html.Configuration
                {
                    Security = Sandbox.Scripts
                };

                // With isFile the argument is treated as a path and the return value is the path
                // of the sanitized copy; otherwise the return value is the sanitized markup.
                if (isFile)
                {
                    return SanitizeHtmlFile(htmlContent, config, stopwatchTotal);
                }

                return SanitizeHtmlString(htmlContent, config, stopwatchTotal);
            }
            catch (Exception ex)
            {
                // Failures from either path, such as a missing file, are reported and then
                // rethrown with their original stack.
                _ctx.Report("Error sanitizing HTML content: " + ex.Message, Structures.ProgressTypes.Error);
                throw;
            }
        }

        /// <summary>
        /// Writes its result to a new file and returns that file's path; the source file is read
        /// but never modified.
        /// </summary>
        private string SanitizeHtmlFile(string filePath, Aspose.Html.Configuration config, Stopwatch stopwatchTotal)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("HTML file not found: " + filePath);

            // The copy sits next to the source, for example /docs/page.html gives
            // /docs/page_san.html; the temp folder is used only when the source has no directory
            // part. An existing file at that path is overwritten.
            string? outputPath = Path.Combine(
                Path.GetDirectoryName(filePath) ?? Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(filePath) + "_san" + Path.GetExtension(filePath));

            string raw = File.ReadAllText(filePath, Encoding.UTF8);
            // The regex pass runs before parsing here, so the DOM parser only ever sees
            // pre-cleaned text on the file path.
            raw = PreProcessRawHtml(raw);
            // The full file path becomes the document's base URI, so relative references resolve
            // against the source file's location.
            var baseUri = new Uri(Path.GetFullPath(filePath));

            var sw = Stopwatch.StartNew();
            HTMLDocument? document = null;
            // The parse runs through the context's wrapper; if the delegate does not complete,
            // document stays null and the fallback below is used.
            _ctx.SafeExecute(() =>
            {
                document = new HTMLDocument(raw, baseUri.ToString(), config);
            }, "HTML parse (file)");
            sw.Stop();

            // Without a DOM the pre-processed text is written as the result, so regex cleaning is
            // all the output receives.
            if (document is null)
            {
                File.WriteAllText(outputPath, raw, Encoding.UTF8);
                _ctx.Report("HTML file sanitized via pre-process only (DOM parser unavailable) -> " + outputPath);
                return outputPath;
            }

            var swSanitize = Stopwatch.StartNew();
            SanitizeHtmlDom(document);
            swSanitize.Stop();

            var swWrite = Stopwatch.StartNew();
            // Only the root element's outer HTML is kept, so content outside it, such as a
            // doctype, is not written; with no root the file is written empty.
            string sanitized = document.DocumentElement?.OuterHTML ?? string.Empty;
            File.WriteAllText(outputPath, sanitized, Encoding.UTF8);
            swWrite.Stop();
            
            _ctx.Report($"HTML file sanitized (parse {sw.ElapsedMilliseconds}ms, DOM {swSanitize.ElapsedMilliseconds}ms, write {swWrite.ElapsedMilliseconds}ms, total {stopwatchTotal.ElapsedMilliseconds}ms) -> {outputPath}");
            return outputPath;
        }

        /// <summary>
        /// Unlike the file path, this path runs the regex pass only as a fallback when parsing
        /// fails.
        /// </summary>
        private string SanitizeHtmlString(string htmlContent, Aspose.Html.Configuration config, Stopwatch stopwatchTotal)
        {
            // Inserts a UTF-8 charset declaration right after the opening head tag, for example
            // "<head id=x>" becomes "<head id=x>\n<meta charset=\"UTF-8\">", so the declared
            // charset matches the UTF-8 bytes handed to the parser below; input without a head tag
            // is left unchanged.
            if (!htmlContent.Contains("<meta charset", StringComparison.OrdinalIgnoreCase))
            {
                int headIdx = htmlContent.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
                if (headIdx != -1)
                {
                    int closingTag = htmlContent.IndexOf(">", headIdx, StringComparison.Ordinal);
                    if (closingTag != -1)
                    {
                        htmlContent = htmlContent.Insert(closingTag + 1, "\n<meta charset=\"UTF-8\">");
                    }
                }
            }

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(htmlContent);
            HTMLDocument? document = null;

            var swParse = Stopwatch.StartNew();
            _ctx.SafeExecute(() =>
            {
                using var ms = new System.IO.MemoryStream(bytes);
                // Parsing from a UTF-8 stream with an about:blank base leaves relative URLs
                // without any real location to resolve against.
                document = new HTMLDocument(ms, "about:blank", config);
            }, "HTML parse (string)");
            swParse.Stop();

            // The fallback runs the regex pass on the string that may already contain the inserted
            // charset meta tag.
            if (document is null)
            {
                _ctx.Report("HTML content sanitized via pre-process only (DOM parser unavailable)");
                return PreProcessRawHtml(htmlContent);
            }

            var swSanitize = Stopwatch.StartNew();
            SanitizeHtmlDom(document);
            swSanitize.Stop();

            var swExtract = Stopwatch.StartNew();
            string sanitizedHtml = document.DocumentElement?.OuterHTML ?? string.Empty;
            swExtract.Stop();
            
            _ctx.Report($"HTML content sanitized (parse {swParse.ElapsedMilliseconds}ms, DOM {swSanitize.ElapsedMilliseconds}ms, extract {swExtract.ElapsedMilliseconds}ms, total {stopwatchTotal.ElapsedMilliseconds}ms)");
            return sanitizedHtml;
        }

        /// <summary>
        /// Regex-based cleaning used before parsing on the file path and as the only cleaning when
        /// parsing fails; each tier's block runs when the mode is at or below that tier.
        /// </summary>
        internal string PreProcessRawHtml(string html)
        {
            try
            {
                // Input over two million characters is returned untouched, so large documents rely
                // on the DOM pass alone, or get no cleaning at all when parsing also fails.
                if (html.Length > 2000000)
                {
                    _ctx.Report($"HTML size {html.Length} chars exceeds 2,000,000. Skipping deep pre-process.");
                    return html;
                }

                // Standard
                if (_ctx.Mode <= SanitationModes.Low)
                {
                    // Paired patterns remove whole elements with their content first; the second
                    // pattern in each pair then removes opening or self-closed tags left without a
                    // closing tag.
                    html = Regex.Replace(html, @"<script[^>]*?>[\s\S]*?<\/script>", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<script[^>]*?(?:\/>|>)", string.Empty, RegexOptions.IgnoreCase);
                    // Removes any on-prefixed attribute together with its leading whitespace and
                    // its double-quoted, single-quoted or unquoted value, so ` onclick="go()"`
                    // disappears entirely.
                    html = Regex.Replace(html, @"\s+on\w+\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)", string.Empty, RegexOptions.IgnoreCase);
                    // Only the scheme prefix is cut and the rest of the value stays:
                    // src="data:text/html,x" becomes src="text/html,x", while data:image/ values
                    // are left alone by the lookahead.
                    html = Regex.Replace(html, @"([\s]src\s*=\s*[""'])(javascript:|vbscript:|data:(?!image/))", "$1", RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<iframe[^>]*?>[\s\S]*?<\/iframe>", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<iframe[^>]*?(?:\/>|>)", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<object[^>]*?>[\s\S]*?<\/object>", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<embed[^>]*?(?:\/>|>)", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<style[^>]*?>[\s\S]*?<\/style>", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<noscript[^>]*?>[\s\S]*?<\/noscript>", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<base[^>]*?(?:\/>|>)", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<svg[^>]*?>[\s\S]*?<\/svg>", string.Empty, RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"<math[^>]*?>[\s\S]*?<\/math>", string.Empty, RegexOptions.IgnoreCase);
                }

                // Moderate
                if (_ctx.Mode <= SanitationModes.Medium)
                {
                    // Replaces the whole value of a script or HTML-data link, keeping the quotes,
                    // so href="javascript:run()" becomes href="#".
                    html = Regex.Replace(html, @"([\s]href\s*=\s*[""'])(javascript:|vbscript:|data:text/html)[^""']*([""'])", "$1#$3", RegexOptions.IgnoreCase);
                    // The match includes the leading whitespace and the quoted absolute URL, and
                    // both are replaced by a marker attribute and action="#"; a relative action
                    // does not match and is kept.
                    html = Regex.Replace(html, @"([\s]action\s*=\s*[""'])(https?://[^""']+)([""'])", " data-original-action=\"removed\" action=\"#\"", RegexOptions.IgnoreCase);
                    // Drops meta refresh tags whether the http-equiv value is quoted or not.
                    html = Regex.Replace(html, @"<meta[^>]+http-equiv\s*=\s*[""']?refresh[""']?[^>]*(?:\/>|>)", string.Empty, RegexOptions.IgnoreCase);
                }

                // Paranoid
                if (_ctx.Mode <= SanitationModes.High)
                {
                    // The outer pattern finds img and iframe tags with an absolute http(s) src,
                    // and the inner replacement blanks only that attribute so the rest of the tag
                    // survives.
                    html = Regex.Replace(html, @"<(?:img|iframe)[^>]+src=[""']https?://[^""']+[""'][^>]*>",
                        m => Regex.Replace(m.Value, @"src=[""']https?://[^""']+[""']", "src=\"\""),
                        RegexOptions.IgnoreCase);
                    
                    // External stylesheet and other link hrefs are swapped for a marker attribute,
                    // so the link no longer points anywhere.
                    html = Regex.Replace(html, @"<link[^>]+href=[""']https?://[^""']+[""'][^>]*>",
                        m => Regex.Replace(m.Value, @"href=[""']https?://[^""']+[""']", "data-removed-href=\"external\""),
                        RegexOptions.IgnoreCase);
                }

                return html;
            }
            catch (Exception ex)
            {
                // Because html is reassigned after each replacement, a failure returns the text
                // with all replacements completed so far rather than the original input.
                _ctx.Report("PreProcessRawHtml warning: " + ex.Message, Structures.ProgressTypes.Error);
                return html;
            }
        }

        /// <summary>
        /// Mutates the parsed document in place in the same three tiers as the regex pass; the
        /// caller serializes it afterwards.
        /// </summary>
        private void SanitizeHtmlDom(HTMLDocument document)
        {
            if (document is null) return;

            // Per-category counters feed a single summary report; the src clearing below is
            // counted with event handlers.
            int scriptsRemoved = 0;
            int hrefNeutralized = 0;
            int eventHandlersRemoved = 0;
            int embeddedElementsRemoved = 0;
            int formsNeutralized = 0;
            int metaRefreshRemoved = 0;
            int externalResourcesRemoved = 0;

            // Each query result is copied with ToArray before the loop, so removing nodes does not
            // disturb the collection being walked.
            try
            {
                // Standard Core DOM Cleaning
                if (_ctx.Mode <= SanitationModes.Low)
                {
                    // 1. Scripts
                    foreach (var node in document.QuerySelectorAll("script").ToArray())
                    {
                        node.ParentNode?.RemoveChild(node);
                        scriptsRemoved++;
                    }

                    // 2. Inline Event Handlers
                    foreach (var node in document.QuerySelectorAll("*").ToArray())
                    {
                        if (node is Element element)
                        {
                            foreach (var eventAttr in _inlineEventAttributes)
                            {
                                if (element.HasAttribute(eventAttr))
                                {
                                    element.RemoveAttribute(eventAttr);
                                    eventHandlersRemoved++;
                                }
                            }

                            // Any element's src goes through the same danger check as links, so a
                            // javascript: or non-raster data: source is blanked even in the Low
                            // tier.
                            var srcAttr = element.GetAttribute("src");
                            if (!string.IsNullOrEmpty(srcAttr) && IsDangerousHref(srcAttr))
                            {
                                element.SetAttribute("src", string.Empty);
                                eventHandlersRemoved++;
                            }
                        }
                    }

                    // 3. Embedded Elements
                    string[] embeddedSelectors = { "iframe", "object", "embed", "style", "noscript", "base", "svg", "math" };
                    // One comma-joined selector collects all listed embedded element types in a
                    // single query.
                    foreach (var node in document.QuerySelectorAll(string.Join(", ", embeddedSelectors)).ToArray())
                    {
                        node.ParentNode?.RemoveChild(node);
                        embeddedElementsRemoved++;
                    }
                }

                // Moderate DOM Cleaning
                if (_ctx.Mode <= SanitationModes.Medium)
                {
                    // 4. Dangerous Anchors
                    foreach (var node in document.QuerySelectorAll("a[href]").ToArray())
                    {
                        if (node is Element element)
                        {
                            string href = element.GetAttribute("href") ?? string.Empty;
                            if (!string.IsNullOrEmpty(href) && IsDangerousHref(href))
                            {
                                string trimmedHref = href.TrimStart();
                                if (!trimmedHref.StartsWith("data:", StringComparison.OrdinalIgnoreCase) &&
                                    !trimmedHref.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) &&
                                    !trimmedHref.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
                                {
                                    element.SetAttribute("data-original-href", href);
                                }
                                element.SetAttribute("href", "#");
                                hrefNeutralized++;
                            }
                        }
                    }

                    // 5. Forms with action attributes
                    foreach (var node in document.QuerySelectorAll("form[action]").ToArray())
                    {
                        if (node is Element element)
                        {
                            // Every non-empty action is neutralized, whatever its scheme, and the
                            // original value is not kept, only the marker "removed".
                            string originalAction = element.GetAttribute("action") ?? string.Empty;
                            if (!string.IsNullOrEmpty(originalAction))
                            {
                                element.SetAttribute("data-original-action", "removed");
                                element.SetAttribute("action", "#");
                                formsNeutralized++;
                            }
                        }
                    }

                    // 6. Meta refresh tags
                    foreach (var node in document.QuerySelectorAll("meta[http-equiv]").ToArray())
                    {
                        if (node is Element element)
                        {
                            // The http-equiv comparison ignores case, so REFRESH and Refresh are
                            // removed as well.
                            string httpEquiv = element.GetAttribute("http-equiv") ?? string.Empty;
                            if (httpEquiv.Equals("refresh", StringComparison.OrdinalIgnoreCase))
                            {
                                element.ParentNode?.RemoveChild(element);
                                metaRefreshRemoved++;
                            }
                        }
                    }
                }

                // Paranoid DOM Cleaning
                if (_ctx.Mode <= SanitationModes.High)
                {
                    // 7. External Resources
                    foreach (var node in document.QuerySelectorAll("a[href]").ToArray())
                    {
                        if (node is Element element)
                        {
                            string href = element.GetAttribute("href") ?? string.Empty;
                            // Only absolute http and https links are caught here; relative links
                            // and other schemes keep their href.
                            if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                element.SetAttribute("href", "#");
                                externalResourcesRemoved++;
                            }
                        }
                    }

                    // Clears absolute http(s) sources on images and iframes; iframes surviving to
                    // this point exist only when the Low tier did not run.
                    foreach (var node in document.QuerySelectorAll("img[src], iframe[src]").ToArray())
                    {
                        if (node is Element element)
                        {
                            string src = element.GetAttribute("src") ?? string.Empty;
                            if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                element.SetAttribute("src", string.Empty);
                                externalResourcesRemoved++;
                            }
                        }
                    }

                    foreach (var node in document.QuerySelectorAll("link[href]").ToArray())
                    {
                        if (node is Element element)
                        {
                            string href = element.GetAttribute("href") ?? string.Empty;
                            if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                // The href is removed and not just blanked, so the marker
                                // attribute is what shows that an external link was present.
                                element.RemoveAttribute("href");
                                element.SetAttribute("data-removed-href", "external");
                                externalResourcesRemoved++;
                            }
                        }
                    }
                }

                // The summary is reported only when at least one change was made.
                if (scriptsRemoved > 0 || hrefNeutralized > 0 || eventHandlersRemoved > 0 || 
                    embeddedElementsRemoved > 0 || formsNeutralized > 0 || metaRefreshRemoved > 0 || 
                    externalResourcesRemoved > 0)
                {
                    _ctx.Report($"HTML DOM sanitized: scripts removed={scriptsRemoved}, event handlers removed={eventHandlersRemoved}, embedded elements removed={embeddedElementsRemoved}, dangerous anchors neutralized={hrefNeutralized}, forms neutralized={formsNeutralized}, meta-refresh removed={metaRefreshRemoved}, external resources removed={externalResourcesRemoved}");
                }
            }
            catch (Exception ex)
            {
                // DOM errors are reported and swallowed, so the caller still serializes the
                // document with whatever changes were applied before the failure.
                _ctx.Report("Error during DOM sanitation: " + ex.Message, Structures.ProgressTypes.Error);
            }
        }

        internal bool IsDangerousHref(string href)
        {
            try
            {
                // Decoding and stripping whitespace first means values like "%6Aavascript:" or
                // "java script:" reach the checks below as plain "javascript:".
                string normalized = NormalizeHrefForDangerCheck(href);
                
                // Check for script payloads
                if (Regex.IsMatch(normalized, @"^j\s*a\s*v\s*a\s*s\s*c\s*r\s*i\s*p\s*t\s*:", RegexOptions.IgnoreCase))
                    return true;
                // The spaced-letter patterns ignore case, while the StartsWith checks on the next
                // lines do not.
                if (Regex.IsMatch(normalized, @"^v\s*b\s*s\s*c\s*r\s*i\s*p\s*t\s*:", RegexOptions.IgnoreCase))
                    return true;

                // These four prefixes are matched as written, in lower case.
                if (normalized.StartsWith("javascript:") || normalized.StartsWith("vbscript:") ||
                    normalized.StartsWith("file:") || normalized.StartsWith("smb:"))
                {
                    return true;
                }

                if (normalized.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    // SVG data URLs are rejected before the raster allow-list because an SVG image
                    // can carry script.
                    if (Regex.IsMatch(normalized, @"^data:image/(svg\+xml|svg)(;|,)", RegexOptions.IgnoreCase))
                        return true;

                    // Any other data URL passes only for the listed raster types, so
                    // "data:image/png;base64,..." is allowed and "data:text/plain,hi" is
                    // dangerous.
                    if (!Regex.IsMatch(normalized, @"^data:image/(png|jpe?g|gif|webp|bmp|x-icon|ico|tiff)(;|,)", RegexOptions.IgnoreCase))
                        return true;
                }

                return false;
            }
            catch
            {
                // Any exception during the check makes the value count as dangerous.
                return true;
            }
        }

        /// <summary>
        /// Produces a comparison-only form of a URL; it is never written back into the document.
        /// </summary>
        private string NormalizeHrefForDangerCheck(string href)
        {
            string normalized = href.Trim();

            // Decodes up to three times to unwrap nested percent-encoding, for example "%256A"
            // becomes "%6A" and then "j"; the loop stops early once decoding changes nothing or
            // gives an empty string.
            for (int depth = 0; depth < 3; depth++)
            {
                try
                {
                    string decoded = System.Web.HttpUtility.UrlDecode(normalized);
                    if (string.IsNullOrEmpty(decoded) || decoded == normalized)
                        break;
                    normalized = decoded;
                }
                catch
                {
                    break;
                }
            }

            // Control characters U+0000 to U+001F and U+007F are removed so they cannot split a
            // scheme name.
            normalized = Regex.Replace(normalized, @"[\u0000-\u001F\u007F]+", string.Empty);
            // All whitespace is removed, including spaces produced by decoding '+', so
            // "java+script:" normalizes to "javascript:".
            normalized = Regex.Replace(normalized, @"\s+", string.Empty);

            return normalized;
        }
    }
}
