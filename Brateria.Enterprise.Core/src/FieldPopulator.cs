/*
 * Expands placeholder tokens of the form {CE...} in configured text, such as paths and message
 * templates, into values from the current document process: extraction results, separation and
 * classification data, the mail message, the import file or folder, error state and the clock.
 * ConvertText first resolves every CEFunctionFind expression, then collects the remaining {CE...}
 * tokens once and sends each to PopulateFunctions or PopulateField. PopulateField runs the
 * specialised resolvers in a fixed order, each taking the previous stage's output, and ends in a
 * message-level switch. Most resolvers return an error text instead of throwing; function,
 * extraction, separation and classification errors throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Aspose.Email;
using Aspose.Email.Mapi;
using Brateria.Enterprise.Activities.Extraction.Settings.Bert;
using Brateria.Enterprise.Activities.ExportKc.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;


namespace Brateria.Enterprise.Core
{
    /// <summary>
    /// Has no instance fields; every call works on its arguments and on the static collections it
    /// reads (Global, FieldFormattersCollection, ProfilesCollection). PopulateField is virtual, and
    /// the protected Populate helpers can be chained by a subclass that adds its own token
    /// families.
    /// </summary>
    public class FieldPopulator : IFieldPopulator
    {
        /// <summary>
        /// The process is cast with as, so a process that is not a BaseDocumentProcess arrives as
        /// null; PopulateField then returns each field token as its own text, and any function
        /// token operates on that raw text.
        /// </summary>
        public string ConvertText(string text, IDocumentProcess docProcess)
        {
            return ConvertText(text, docProcess as BaseDocumentProcess, false);
        }

        /// <summary>
        /// Each token value except the full process result path is first stripped of every invalid
        /// file-name character, separators included, and then the whole result is stripped again
        /// keeping backslash, colon and the system separator. Separators written in the template
        /// therefore survive while those coming from field values do not: on Windows a subject of
        /// 'A/B: test' inserted into a path becomes 'AB test'.
        /// </summary>
        public string ConvertPath(string text, IDocumentProcess docProcess)
        {
            return RemoveInvalidPathChars(ConvertText(text, docProcess as BaseDocumentProcess, true), true);
        }

        /// <summary>
        /// Works in two phases: CEFunctionFind expressions are resolved first, because they may
        /// contain brackets and commas the general token pattern would split wrongly, and then each
        /// remaining token is resolved once. The input must not be null, since ToUpper is called on
        /// it.
        /// </summary>
        private string ConvertText(string text, BaseDocumentProcess docProcess, bool removeInvalidChars)
        {
            // Shared across loop passes and tokens, but every use overwrites it before reading it,
            // so no value carries over from one token to the next.
            var sValue = "";

            // The loop ends only when no CEFunctionFind text is left, so each pass has to remove
            // the expression it found; the Replace below removes every identical copy at once.
            // Positions are found on an upper-cased copy and applied to the original text, which
            // assumes upper-casing keeps the length.
            while (text.ToUpper().Contains("CEFUNCTIONFIND"))
            {
                try
                {
                    //Get position of functionfind
                    var iFindStartPos = text.ToUpper().IndexOf("CEFUNCTIONFIND");
                    //Get position of next occurrence of ]} in string
                    var iFindEndPos = text.ToUpper().IndexOf("]}", iFindStartPos + 1);
                    //Get Function Substring
                    var sFunction = text.Substring(iFindStartPos, iFindEndPos - iFindStartPos + 2);
                    //Parse function
                    var sValues = sFunction.Substring(sFunction.IndexOf("[") + 1, sFunction.LastIndexOf("]") - sFunction.IndexOf("[") - 1);
                    // Parameters are split on every comma with empty entries kept: the first is a
                    // field name without braces, the second the maximum number of matches, and all
                    // the rest are glued back with commas into the pattern, so a pattern such as
                    // \d{2,4} keeps its comma.
                    string[] sParams = sValues.Split(',');

                    // Wrapping the name in braces lets any token PopulateField knows serve as the
                    // searched text.
                    sValue = PopulateField("{" + sParams[0] + "}", docProcess);

                    // Collects the regular expression from the third parameter onward.
                    var sRegex = "";

                    // Starts at 2 to skip the field name and the match count.
                    for (var i = 2; i < sParams.Length; i++)
                    {
                        sRegex += (string.IsNullOrEmpty(sRegex) ? "" : ",") + sParams[i];
                    }

                    // The pattern is trimmed, so spaces around it are dropped, and it is
                    // case-sensitive because no options are given.
                    var r = new Regex(sRegex.Trim());
                    var m = r.Matches(sValue);

                    // Reset so that only the matches, not the searched field value, become the
                    // result.
                    sValue = "";


                    // At most sParams[1] matches are kept, joined with |. Example:
                    // {CEFunctionFind[CEMessageSubject,2,\d+]} on the subject 'Order 12 item 34
                    // ref 56' finds three matches and keeps two, giving 12|34; a count of 0 or
                    // less gives an empty string, and a non-numeric count throws.
                    for (var i = 0; i < Math.Min(m.Count, int.Parse(sParams[1])); i++)
                    {
                        sValue += (string.IsNullOrEmpty(sValue) ? "" : "|") + m[i].Value;
                    }

                    // sFunction starts at the letters, not at the opening brace, so the brace is
                    // prepended to replace the whole token. String.Replace is ordinal and
                    // case-sensitive, which matches because sFunction was cut from this same text.
                    text=text.Replace("{" + sFunction, sValue);
                }
                catch (Exception ex)
                {
                    // Any failure, such as a missing ]}, a non-numeric count or an invalid
                    // pattern, is rethrown as a plain Exception carrying the whole text and only
                    // the inner message.
                    throw new Exception("Error parsing CEFunctionFind function in text: " + text + ". Message: " + ex.Message);
                }
            }

            // The pattern is case-sensitive, so only tokens written with an upper-case {CE are
            // found, and a token cannot contain a closing brace, which is why function parameters
            // name fields without braces.
            var exp = "{CE[^}]*}";
            var regex = new Regex(exp);
            // Matches are taken once from the text as it is now; values inserted by the
            // replacements below are never scanned, so a token returned as a value, like the
            // archive-name placeholders, stays in the output for a later pass.
            var matches = regex.Matches(text);

            // Tokens are handled in the order they appear in the text.
            foreach (Match match in matches)
            {
                // The function check is case-insensitive; CEFunctionFind tokens are already gone
                // from the text at this point.
                if (match.Value.ToUpper().Contains("CEFUNCTION") )
                    sValue = PopulateFunctions(docProcess, sValue, match);
                else
                    sValue = PopulateField(match.Value, docProcess);

                // For paths every value is cleaned with separators removed, except the full
                // process result path, which is itself a folder path and needs its separators.
                if (removeInvalidChars && !match.Value.Equals("{CEProcessResultPathFull}", StringComparison.OrdinalIgnoreCase))
                    sValue = RemoveInvalidPathChars(sValue, false);

                // Replaces every copy of the token at once. A repeated token later in the match
                // list then finds nothing left to replace, so all copies, including repeated
                // {CEGuid} tokens, get the value computed for the first one.
                text = text.Replace(match.Value, sValue);
            }

            return text;
        }


        /// <summary>
        /// Populate extractions for the document or the current document stack
        /// </summary>
        /// <param name="docProcess">The document process object containing current information</param>
        /// <param name="value">The value expression to replace</param>
        /// <returns>The value of the specified field</returns>
        private string PopulateExtractions(BaseDocumentProcess docProcess, string value)
        {
            // Starts empty rather than null so the batch branch below can add results into it.
            var eResults = new ExtractionResults();

            // For CEBField tokens this block is skipped, eResults stays empty and the fallback
            // below reads the process-level results, whatever document is selected.
            if (!value.ToUpper().Contains("{CEBFIELD"))
            {
                //Retrieve specified field for the current docuemnt  
                if (docProcess.SelectedDocument != null)
                {
                    // The as cast gives null when the document holds another results type; the
                    // fallback below then applies.
                    eResults = docProcess.SelectedDocument.ExtractionResults as ExtractionResults;
                }
                else
                {
                    //Retrieve specific field for the entire batch / user document collection !

                    //Worfklows are creating users with Document item populated but the extraction results are only populated 
                    //for the WorkflowDocument that is generated by classification
                    //The extraction results of all documents are therefore added!

                    foreach (var doc in docProcess.CurrentExportDocuments)
                    {
                        // Documents without results are skipped and the others are appended in
                        // document order, so a field found in several documents yields several
                        // results.
                        if (doc.ExtractionResults != null)
                            eResults.Results.AddRange((doc.ExtractionResults as ExtractionResults).Results);

                    }

                }
            }

            //If no extraction results are defined for the user document use the complete extractions collection
            if (eResults == null || !eResults.Results.Any())
            {
                // Both null and empty fall back to the results stored on the process itself, which
                // may also be null; the checks below then return an empty string.
                eResults = docProcess.ExtractionResults as ExtractionResults;
            }

            // Upper-cases first and then strips the prefix and braces, leaving for example AMOUNT
            // or AMOUNT[CONFIDENCE] for {CEFieldAmount[Confidence]}.
            var temp = value.ToUpper().Replace("{CEFIELD", "").Replace("{CEBFIELD", "").Replace("}", "");

            var iIndexExtractionProperty = temp.IndexOf('[');

            // A '[' at index 1 or later selects a property of one result; at index 0 there is no
            // field name and the whole text is treated as a name below.
            if (iIndexExtractionProperty > 0)
            {
                // Get specific field extraction property     
                if (eResults != null && eResults.Results.Any())
                {
                    var fieldName = temp.Substring(0, iIndexExtractionProperty);

                    // Only the first result with this name is used, compared without regard to
                    // case, unlike the plain-value branch which returns every matching result.
                    var result = eResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));

                    if (result != null)
                    {
                        var fieldProp = temp.Substring(iIndexExtractionProperty).Replace("[", "").Replace("]", "").Trim().ToUpper();

                        // Each property is read across all alternatives of the result and joined
                        // with |. An unknown property throws, and PopulateField calls this method
                        // outside its try block, so the exception reaches the caller.
                        switch (fieldProp)
                        {
                            case "DISPLAYVALUE":
                                value = string.Join("|", result.Alternatives.Select(p => p.DisplayValue).ToArray());
                                break;
                            case "DESCRIPTIONVALUE":
                                value = string.Join("|", result.Alternatives.Select(p => p.DescriptionValue).ToArray());
                                break;
                            case "CONFIDENCE":
                                value = string.Join("|", result.Alternatives.Select(p => p.Confidence).ToArray());
                                break;
                            default:
                                throw new Exception("Invalid extraction field property: " + fieldProp);
                        }

                        return value;
                    }

                    // A missing field and an empty result set both give an empty string rather
                    // than an error.
                    return "";
                }

                return "";
            }

            // Get specific field extraction value or values if repeating field
            if (eResults != null && eResults.Results.Any())
            {
                // Both sides are upper-case here, so names compare without regard to case; every
                // result with the name is kept, so a repeating field found three times with values
                // A, B and C yields A|B|C.
                var results = eResults.Results.Where(p => p.ExtractionField.Name.ToUpper().Equals(temp)).ToList();
                
                if (results.Any())

                    return string.Join("|", results.Select(p => p.Value).ToArray());

                return "";
            }
            
            return "";
        }

        /// <summary>
        /// Populates information for current separation information
        /// </summary>
        /// <param name="doc">The current document object whererin to retrieve the Separation information</param>
        /// <param name="value">The value expression to replace</param>
        /// <returns>The value of the specified property from the cuurent separation</returns>
        private string PopulateSeparation(WorkflowDocument doc, string value)
        {
            // Leaves VALUE for {CESepValue} and INDEX for {CESepIndex}.
            var temp = value.ToUpper().Replace("{CESEP", "").Replace("}", "");
            if (doc != null)
            {
                if (doc.SeparationData != null)
                {
                    // A missing document or missing separation data gives an empty string, while
                    // an unknown suffix throws.
                    switch (temp)
                    {
                        case "VALUE":
                            value = doc.SeparationData.SeparationValue ?? "";
                            break;
                        case "INDEX":
                            // Start is zero-based and shown one-based; the integer sum is taken
                            // before the string concatenation, so Start 4 gives "5", not "41".
                            value = doc.SeparationData.Start + 1 + "";
                            break;
                        default:
                            throw new Exception("Invalid separation field: " + value);
                    }
                }
                else
                {
                    value = "";
                }
            }
            else
            {
                value = "";
            }

            return value;
        }

        /// <summary>
        /// Populates information for the current document classification
        /// </summary>
        /// <param name="doc">The current document object whererin to retrieve the Separation information</param>
        /// <param name="value">The value expression to replace</param>
        /// <returns>The value of the specified property from the current classification</returns>
        private string PopulateClassification(WorkflowDocument doc, string value)
        {
            // Leaves DOCUMENTTYPE for {CEClassDocumentType}; any other suffix throws below.
            var temp = value.ToUpper().Replace("{CECLASS", "").Replace("}", "");
            if (doc != null)
            {
                if (doc.DocumentTypes != null)
                {
                    if (temp == "DOCUMENTTYPE")
                    {
                        // Names of all assigned document types are joined with |; an empty list
                        // gives an empty string.
                        value = string.Join("|", doc.DocumentTypes.Select(p=>p.Name));
                    }
                    else
                        throw new Exception("Invalid classification field: " + value);
                }
                else
                {
                    // Unlike separation, a missing document or type list throws, so classification
                    // tokens fail in batch-level calls where no document is selected.
                    throw new Exception("Property {CEClassDocumenttype} is not available for this document");
                }
            }
            else
            {
                throw new Exception("Property {CEClassDocumenttype} is not available at batch level operations");
            }

            return value;
        }

        /// <summary>
        /// Evaluates one {CE...[...]} function token: the text between {CE and the first '[' picks
        /// the operation, the comma-separated parameters follow, and the first parameter is
        /// resolved as a field before the operation runs. The value argument is overwritten at
        /// once. The result is trimmed, and every error, including those from nested calls, is
        /// rethrown with the token text prefixed.
        /// </summary>
        private string PopulateFunctions(BaseDocumentProcess docProcess, string value, Match m)
        {
            try
            {

                // Index 3 skips '{CE'; {CEFunctionLeft[CEMessageSubject,5]} yields FUNCTIONLEFT.
                var sFunctionType = m.Value.Substring(3, m.Value.IndexOf("[") - 3).ToUpper();

                //Parse function
                var sValues = m.Value.Substring(m.Value.IndexOf("[") + 1, m.Value.LastIndexOf("]") - m.Value.IndexOf("[") - 1);
                // Empty entries are dropped, so a literal comma cannot be passed as its own
                // parameter; FUNCTIONSPLIT handles that case below.
                string[] param = sValues.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                // Resolved for every function type, including FIRST and FORMAT, which resolve
                // their parameters again below.
                value = PopulateField("{" + param[0] + "}", docProcess);

                //Check if LEFT Function is valid and perform operation
                if (sFunctionType == "FUNCTIONLEFT")
                {
                    // Takes at most n leading characters: 'Invoice' with 3 gives 'Inv', with 20
                    // the whole value.
                    value = value.Substring(0, Math.Min(int.Parse(param[1]), value.Length));
                }

                //Check if RIGHT Function is valid and perform operation
                else if (sFunctionType == "FUNCTIONRIGHT")
                {
                    // The start index is length minus min(n, length), so 'Invoice' (length 7) with
                    // 3 starts at 4 and gives 'ice'; an n beyond the length gives the whole value.
                    value = value.Substring(value.Length - Math.Min(int.Parse(param[1]), value.Length));
                }

                //Check if MID Function is valid and perform operation
                else if (sFunctionType == "FUNCTIONMID")
                {
                    // param[1] is a zero-based start and param[2] a length clipped to what
                    // remains: 'ABCDEFG' with 2,3 gives 'CDE' and with 5,10 gives 'FG'. A start
                    // equal to the length reaches Substring and gives an empty string.
                    if (int.Parse(param[1]) > value.Length)
                        value = ""; //The value to start at is bigger than the value. Return empty
                    else
                        value = value.Substring(int.Parse(param[1]), Math.Min(int.Parse(param[2]), value.Length - int.Parse(param[1])));
                }

                //Check if SPLIT Function is valid and perform operation
                else if (sFunctionType == "FUNCTIONSPLIT")
                {
                    string splitChar = param[1];
                    // With only two parameters the separator was either a comma removed by the
                    // split or left out; both mean a comma, and the index moves to param[2]. So
                    // {CEFunctionSplit[CEMessageSubject,,,2]} and
                    // {CEFunctionSplit[CEMessageSubject,2]} both split on commas.
                    if (param.Length == 2)
                    {
                        splitChar = ",";
                        param = new string[] { param[0], splitChar, param[1] };
                    }

                    // Empty parts are dropped, so 'A;;B' split on ';' has two parts.
                    var a = value.Split(new string[] { splitChar }, StringSplitOptions.RemoveEmptyEntries);

                    // N returns the last part. Otherwise the index is one-based and an index past
                    // the end also returns the last part: for 'A;B;C', 2 gives B and 5 gives C. A
                    // whitespace-only value is left as it is and becomes empty after the final
                    // trim.
                    if (a.Length == 0)
                        value = "";
                    else if (param[2].Trim().ToUpper().Equals("N")) // Return last part
                        value = a[a.Length - 1];
                    else if (string.IsNullOrWhiteSpace(value))
                    {

                    }
                    else if (int.Parse(param[2]) > a.Length - 1) //The value to return is bigger than the number of subvalues
                    {
                        value = a[a.Length - 1];
                    }
                    else
                    {
                        value = a[int.Parse(param[2]) - 1];
                    }
                }

                //Check if FIRST Function is valid and perform operation
                else if (sFunctionType == "FUNCTIONFIRST")
                {
                    // Every parameter, the first included, is tried in order; those starting with
                    // CE are resolved as fields, others are used as literal text, and the first
                    // non-blank result wins. If all are blank the last one remains and is trimmed
                    // to empty. Example: {CEFunctionFirst[CEMessageSubject,CEMessageFrom,none]}
                    // gives the subject, else the sender, else 'none'.
                    for (var i = 0; i < param.Length; i++)
                    {
                        var temp = param[i];

                        if (temp.ToUpper().Trim().StartsWith("CE"))
                            value = PopulateField("{" + temp.Trim() + "}", docProcess);
                        else
                            value = temp;

                        if (!string.IsNullOrWhiteSpace(value))
                            break;
                    }
                }
                //Check if FORMATTER Function is valid and perform operation
                else if (sFunctionType == "FUNCTIONFORMAT")
                {
                    //Perform field replacement for the first parameter:
                    if (param[0].ToUpper().Trim().StartsWith("CE"))
                        value = PopulateField("{" + param[0].Trim() + "}", docProcess);


                    //retrieve the FieldFormatter for the second parameter
                    var ff = FieldFormattersCollection.AllItems.FirstOrDefault(p => p.Name.Equals(param[1].Trim(), StringComparison.InvariantCultureIgnoreCase)) ?? throw new Exception("Field formatter '" + param[1].Trim() + "' does not exist");
                    //Format the value
                    try
                    {
                        // Called with no context objects and no cancellation; a formatter's
                        // exception is rewrapped with its name and then wrapped again by the outer
                        // catch.
                        value = ff.FormatValue(value, null, null, System.Threading.CancellationToken.None, SrcApplications.Other);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error processing formatter function with formatter '" + ff.Name + "'. Message: " + ex.Message);
                    }
                }
                else
                {
                    // An unrecognised function name throws, so a misspelt function token stops the
                    // whole conversion rather than staying in the text.
                    throw new Exception("Function '" + sFunctionType + "' is not a valid function");
                }

                // Trimming applies to every function, so leading or trailing spaces in a result
                // are always lost.
                return value.Trim();
            }
            catch (Exception ex)
            {
                // Nested failures accumulate one prefix per level, so the message can name both
                // the token and an inner formatter or field error.
                throw new Exception("Error parsing function '" + m.Value + "' : Message: " + ex.Message);
            }
        }
        /// <summary>
        /// Replace field in value based on the information in doc object
        /// </summary>
        /// <param name="fieldValue">Value that should be updated with the fields from doc object</param>
        /// <param name="docProcess">The process information</param>
        /// <returns>Updated value with information from object</returns>

        public virtual string PopulateField(string fieldValue, BaseDocumentProcess docProcess)
        {
            // A null process returns the token untouched, so text converted without a process
            // keeps its placeholders.
            if (docProcess != null)
            {
                // Outside the service, a process lacking account settings, an execution container
                // or a selected workflow only gets the general and base fields; extraction,
                // separation, classification, message and Kc tokens then reach
                // PopulateFieldGeneral's default and are returned as tokens.
                if (Global.ExecutingAssembly != ExecutingAssembly.Service)
                {
                    if (docProcess.AccountSettings == null || docProcess.AccountSettings.SelectedExecutionContainer == null || docProcess.SelectedWorkflow == null)
                        return PopulateFieldGeneral(fieldValue, docProcess);
                }

                // Prefix checks are case-insensitive. These three resolvers can throw and are
                // called outside the try below, so their errors reach the caller.
                if (fieldValue.ToUpper().StartsWith("{CEFIELD") || fieldValue.ToUpper().StartsWith("{CEBFIELD"))
                    fieldValue = PopulateExtractions(docProcess, fieldValue);
                else if (fieldValue.ToUpper().StartsWith("{CESEP"))
                    fieldValue = PopulateSeparation(docProcess.SelectedDocument, fieldValue);
                else if (fieldValue.ToUpper().StartsWith("{CECLASS"))
                    fieldValue = PopulateClassification(docProcess.SelectedDocument, fieldValue);

                // Each later stage receives the previous stage's output: a token resolved above
                // arrives here as plain text and normally passes the defaults unchanged, but a
                // resolved value that happens to spell a known keyword, such as an extracted value
                // of 'Guid', is resolved again.
                fieldValue = PopulateFieldGeneral(fieldValue, docProcess);

                // The Kc stage runs only outside the service and only when the selected workflow
                // contains an activity with ExportSettings.
                if (Global.ExecutingAssembly != ExecutingAssembly.Service && docProcess.SelectedWorkflow != null && docProcess.SelectedWorkflow.GetActivityByType<ExportSettings>() != null)
                    fieldValue = PopulateFieldKc(fieldValue, docProcess);

                // A null from any stage becomes empty so the string operations below do not fail.
                if (string.IsNullOrEmpty(fieldValue))
                    fieldValue = "";

                var sValue = "";

                // Removing '{CE' is case-sensitive, matching the token pattern in ConvertText; a
                // value already resolved by an earlier stage keeps its text and reaches the
                // default case.
                var fieldEnum = fieldValue.Replace("{CE","");
                fieldEnum= fieldEnum.Replace("}", "");

                // The as cast gives null when there is no current message or it is another type;
                // each message field then falls back to an empty string or to the import info.
                var message = docProcess.CurrentMessage as MailMessage;

                //Populate required field
                try
                {
                    switch (fieldEnum.ToUpper())
                    {
                        case "MESSAGEID":
                            // Angle brackets are removed, so <id@host> becomes id@host.
                            sValue = message?.MessageId.Replace("<", "").Replace(">", "") ?? "";
                            break;

                        case "MESSAGESUBJECT":
                            // Without a message the subject recorded in the import info is used,
                            // as for imports that carry no parsed message.
                            if (message != null)
                                sValue = message.Subject;
                            else
                                sValue = docProcess.Info?.Subject ?? "";

                            break;

                        case "MESSAGEBODY":
                            sValue = message?.Body ?? "";
                            break;

                        case "MESSAGEHTMLBODY":
                            // A plain-text message gives its plain body here rather than nothing.
                            if (message != null)
                                sValue = message.BodyType == Aspose.Email.Mapi.BodyContentType.Html ? message.HtmlBody : message.Body;
                            else
                                sValue = "";
                            break;

                        case "MESSAGETO":
                            if (message != null)
                            {
                                // Recipients are joined with |, with no separator before the
                                // first.
                                for (var i = 0; i < message.To.Count; i++)
                                {
                                    sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                    // A null recipient adds no text, though a separator may
                                    // already have been added for it, so recipients a, null, b
                                    // give a||b.
                                    sValue += message.To[i]?.ToString();
                                    
                                }
                            }
                            else
                                sValue = "";
                            break;

                        case "MESSAGETONAME":
                            if (message != null)
                            {
                                for (var i = 0; i < message.To.Count; i++)
                                {
                                    sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                    sValue += message.To[i].DisplayName;
                                }
                            }
                            else
                                sValue = "";
                            break;

                        case "MESSAGETOADDRESS":
                            if (message != null)
                            {
                                for (var i = 0; i < message.To.Count; i++)
                                {
                                    sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                    sValue += message.To[i].Address;
                                }

                                var r = new RegexUtilities();

                                // The address list is kept when it contains an underscore or
                                // passes the e-mail check; otherwise it is rebuilt from display
                                // names, and if that also fails, from each recipient's full text
                                // with double quotes removed. The check is applied to the whole
                                // |-joined string, not per recipient.
                                if (!sValue.Contains("_") && !r.IsValidEmail(sValue))
                                {
                                    sValue = "";
                                    for (var i = 0; i < message.To.Count; i++)
                                    {
                                        sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                        sValue += message.To[i].DisplayName;
                                    }
                                }

                                if (!sValue.Contains("_") && !r.IsValidEmail(sValue))
                                {
                                    sValue = "";
                                    for (var i = 0; i < message.To.Count; i++)
                                    {
                                        sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                        sValue += message.To[i].ToString().Replace("\"","");
                                    }
                                }
                            }
                            else
                                sValue = "";
                            break;

                        case "MESSAGEFROM":
                            // Only this From variant falls back to the import info when there is
                            // no message; a message with a null From list gives an empty string.
                            if (message != null)
                            {
                                if (message.From != null)
                                {
                                    for (var i = 0; i < message.From.Count; i++)
                                    {
                                        sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                        sValue += message.From[i]?.ToString();
                                    }
                                }
                                else
                                    sValue = "";
                            }
                            else
                                sValue = docProcess.Info?.From ?? "";

                            break;

                        case "MESSAGEFROMNAME":
                            // Display names only, with no validity check or fallback.
                            if (message != null && message.From != null)
                            {
                                for (var i = 0; i < message.From.Count; i++)
                                {
                                    sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                    sValue += message.From[i].DisplayName;
                                }
                            }
                            else
                                sValue = "";

                            break;

                        case "MESSAGEFROMADDRESS":

                            // Same three-step fallback as the recipient addresses: addresses, then
                            // display names, then full text without quotes.
                            if (message?.From != null)
                            {
                                for (var i = 0; i < message.From.Count; i++)
                                {
                                    sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                    sValue += message.From[i].Address;
                                }

                                var r = new RegexUtilities();

                                if (!sValue.Contains("_") && !r.IsValidEmail(sValue))
                                {
                                    sValue = "";
                                    for (var i = 0; i < message.From.Count; i++)
                                    {
                                        sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                        sValue += message.From[i].DisplayName;
                                    }
                                }

                                

                                if (!sValue.Contains("_") && !r.IsValidEmail(sValue))
                                {
                                    sValue = "";
                                    for (var i = 0; i < message.From.Count; i++)
                                    {
                                        sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                        sValue += message.From[i].ToString().Replace("\"", "");
                                    }
                                }

                            }
                            else
                                sValue = "";

                            break;

                        case "MESSAGEREPLYADDRESS":
                            if (message != null)
                            {
                                // Reply-To entries are preferred; when the list is empty the
                                // sender addresses are used with the same three-step fallback.
                                if (message.ReplyToList.Any())
                                {
                                    for (var i = 0; i < message.ReplyToList.Count; i++)
                                    {
                                        sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                        sValue += message.ReplyToList[i].Address;
                                    }

                                    var r = new RegexUtilities();

                                    if (!sValue.Contains("_") && !r.IsValidEmail(sValue))
                                    {
                                        sValue = "";
                                        for (var i = 0; i < message.ReplyToList.Count; i++)
                                        {
                                            sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                            sValue += message.ReplyToList[i].DisplayName;
                                        }
                                    }

                                    if (!sValue.Contains("_") && !r.IsValidEmail(sValue))
                                    {
                                        sValue = "";
                                        for (var i = 0; i < message.ReplyToList.Count; i++)
                                        {
                                            sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                            sValue += message.ReplyToList[i].ToString().Replace("\"", "");
                                        }
                                    }

                                }
                                else
                                {

                                    if (message.From != null)
                                    {
                                        for (var i = 0; i < message.From.Count; i++)
                                        {
                                            sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                            sValue += message.From[i].Address;
                                        }

                                        var r = new RegexUtilities();

                                        if (!sValue.Contains("_") && !r.IsValidEmail(sValue))
                                        {
                                            sValue = "";
                                            for (var i = 0; i < message.From.Count; i++)
                                            {
                                                sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                                sValue += message.From[i].DisplayName;
                                            }
                                        }

                                        if (!sValue.Contains("_") && !r.IsValidEmail(sValue))
                                        {
                                            sValue = "";
                                            for (var i = 0; i < message.From.Count; i++)
                                            {
                                                sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                                sValue += message.From[i].ToString().Replace("\"", "");
                                            }
                                        }

                                    }
                                    else
                                        sValue = "";

                                    
                                }
                            }
                            else
                                sValue = "";
                            break;

                        case "MESSAGEREPLYNAME":
                            if (message != null)
                            {
                                // Reply-To display names are preferred, falling back to the sender
                                // display names when the list is empty.
                                if (message.ReplyToList.Any())
                                {
                                    for (var i = 0; i < message.ReplyToList.Count; i++)
                                    {
                                        sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                        sValue += message.ReplyToList[i].DisplayName;
                                    }
                                }
                                else
                                {

                                    if (message.From != null)
                                    {
                                        for (var i = 0; i < message.From.Count; i++)
                                        {
                                            sValue += string.IsNullOrEmpty(sValue) ? "" : "|";
                                            sValue += message.From[i].DisplayName;
                                        }
                                    }
                                    else
                                        sValue = "";

                                    
                                }

                               
                            }

                            else
                                sValue = "";
                            break;

                        case "MESSAGEDESTMAILFOLDER":
                            // The error completion settings are used whenever an exception list
                            // exists, even an empty one; otherwise the CompletionProcessed
                            // activity is read, and First throws when the workflow lacks it, which
                            // the catch turns into error text. Either way a folder is returned
                            // only when the finalize logic is MoveToMailFolder.
                            if (docProcess.Exceptions == null)
                            {
                                var p = docProcess.SelectedWorkflow.Activities.First(p => p.ActivityType == ActivityTypes.CompletionProcessed).ActivitySettings as CompletionSettings;
                                if (p.FinalizeLogicMail != FinalizeLogic.MoveToMailFolder)
                                    sValue = "";
                                else
                                    sValue = p.MailFolderTargetPath;
                            }
                            else
                            {
                                if (docProcess.SelectedWorkflow.CompletionErrorSettings.FinalizeLogicMail != FinalizeLogic.MoveToMailFolder)
                                    sValue = "";
                                else
                                    sValue = docProcess.SelectedWorkflow.CompletionErrorSettings.MailFolderTargetPath;
                            }
                            break;

                        case "PROCESSRESULTPATH":
                            // Without a selected workflow interface the path is empty.
                            if (docProcess.ISelectedWorkflow != null)
                                sValue = docProcess.ISelectedWorkflow.ProcessResultPath;
                            else
                                sValue = "";
                            break;

                        case "PROCESSRESULTPATHFULL":
                            if (docProcess.ISelectedWorkflow != null)
                                sValue = Path.Combine(docProcess.ISelectedWorkflow.ProcessResultPath,docProcess.ProcessId.ToString());
                            else
                                sValue = "";
                            break;

                        case "MESSAGECATEGORIES":
                            if (message != null)
                            {
                                // The mail message is converted to a MAPI message only to read its
                                // categories; the converted copy is disposed at the end of the
                                // block.
                                using (MapiMessage objMapiMessage = MapiMessage.FromMailMessage(message))
                                {
                                    if (objMapiMessage.Categories != null)
                                        sValue = string.Join("|", objMapiMessage.Categories);
                                    else
                                        sValue = "";
                                }
                            }
                            else
                                sValue = "";
                            break;

                        case "MESSAGEFILENAME":
                            // Only the file-name part of the stored message path is kept; a blank
                            // or missing path gives empty.
                            sValue = !string.IsNullOrWhiteSpace(docProcess.Info?.MessageFileNameFull) ? Path.GetFileName((docProcess.Info.MessageFileNameFull)) : "";
                            break;

                        case "MESSAGEFILENAMENOEXTENSION":
                            sValue = !string.IsNullOrWhiteSpace(docProcess.Info?.MessageFileNameFull) ? Path.GetFileNameWithoutExtension(docProcess.Info.MessageFileNameFull) : "";
                            break;

                       case "MESSAGEFILENAMEFULL":
                            sValue = !string.IsNullOrWhiteSpace(docProcess.Info?.MessageFileNameFull) ? docProcess.Info.MessageFileNameFull : "";
                            break;

                        case "MESSAGEPRIORITY":
                            // The priority enum's name is returned.
                            sValue = message != null ? message.Priority.ToString(): "";
                            break;

                        case "ACCOUNTUSERNAME":
                            // The three account-user fields are empty when no mail account user is
                            // set.
                            if (docProcess.CurrentMailAccountUser != null)
                                sValue = docProcess.CurrentMailAccountUser.UserName;
                            else
                                sValue = "";
                            break;

                        case "ACCOUNTMAILBOX":
                            if (docProcess.CurrentMailAccountUser != null)
                                sValue = docProcess.CurrentMailAccountUser.Mailbox;
                            else
                                sValue = "";
                            break;

                        case "ACCOUNTUSERDESCRIPTION":
                            if (docProcess.CurrentMailAccountUser != null)
                                sValue = docProcess.CurrentMailAccountUser.Description;
                            else
                                sValue = "";
                            break;

                        case "MESSAGESRCMAILFOLDER":
                            // Returned as stored on the process.
                            sValue = docProcess.SrcMailFolder;
                            break;

                        default:
                            // Unknown names and already resolved values are returned exactly as
                            // received.
                            sValue = fieldValue;
                            break;
                    }

                    //Apply specific formatting for certain fields
                    if (fieldEnum.ToUpper().StartsWith("MESSAGEDATETIMERECEIVED"))
                    {
                        sValue = message?.Date.ToLocalTime().ToString(fieldEnum.Contains("[") ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "") : "dd/MM/yyyy HH:mm:ss") ?? "";
                    }

                    fieldValue = sValue;
                }
                catch (Exception ex)
                {
                    // Errors here become the returned value, so the error text is inserted into
                    // the converted output instead of stopping it.
                    return "Invalid use of field '" + fieldValue + "' - " + ex.Message;
                }
            } // if
            return fieldValue;
        }

        

        /// <summary>
        /// Populates an Alfresco specific property in value
        /// </summary>
        /// <param name="fieldValue">the value to update</param>
        /// <param name="docProcess">the Process object containing the information</param>
        /// <returns>the updated value</returns>

        protected string PopulateFieldAlfresco(string fieldValue, BaseDocumentProcess docProcess)
        {
            var sValue = fieldValue;

            // The early check ignores case, while the '{CE' removal below is case-sensitive.
            if (!sValue.ToUpper().Contains("{CE"))
                return sValue;

            var fieldEnum = fieldValue.Replace("{CE", "");
            fieldEnum = fieldEnum.Replace("}", "");

            try
            {
                switch (fieldEnum.ToUpper())
                {
                    case "ALFRESCOID":
                        // With a selected document every dynamic field under the exact,
                        // case-sensitive key is joined, duplicates included; without one, values
                        // across the current export documents are collected once each, skipping
                        // empties, in order of first appearance.
                        if (docProcess.SelectedDocument != null)
                            sValue = string.Join("|", docProcess.SelectedDocument.DynamicFields.Where(p => p.Key.Equals("ALFRESCOID")).Select(q => q.Value));
                        else
                        {
                            sValue = "";
                            var pValue = new List<string>();
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                var aValue = doc.DynamicFields.Where(p => p.Key.Equals("ALFRESCOID"));
                                foreach (var a in aValue)
                                {
                                    if (!string.IsNullOrEmpty(a.Value) && !pValue.Contains(a.Value))
                                        pValue.Add(a.Value);
                                }
                            }

                            sValue = string.Join("|", pValue);
                        }
                        break;

                    default:
                        // Unknown names come back unchanged so the next stage can try them.
                        sValue = fieldValue;
                        break;
                }
            }
            catch (Exception ex)
            {
                return "Invalid use of field '" + fieldValue + "' - " + ex.Message;
            }

            return sValue;
        }



        /// <summary>
        /// Populates an general property in value
        /// </summary>
        /// <param name="fieldValue">the value to update</param>
        /// <param name="docProcess">the Process object containing the information</param>
        /// <returns>the updated value</returns>
        protected string PopulateFieldGeneral(string fieldValue, BaseDocumentProcess docProcess)
        {
            // Base fields (errors, account, workflow, ids, dates) are tried first and a non-empty
            // result ends here. A base field whose value is empty, such as {CEErrorMessage} with
            // no exceptions, cannot be told from an unknown one; it goes through the switch below,
            // hits the default and comes back as the original token.
            var result = PopulateFieldBase(fieldValue, docProcess);

            if (!string.IsNullOrEmpty(result))
                return result;

            var sValue = "";

            var fieldEnum = fieldValue.Replace("{CE", "");
            fieldEnum = fieldEnum.Replace("}", "");

            var fileName = "";

            // Later assignments win: the first file of a file group overrides a folder, which
            // overrides a single file; fileName stays empty when none is set.
            if (docProcess.CurrentFile != null)
                fileName = docProcess.CurrentFile.FullName;

            if (docProcess.CurrentFolder != null)
                fileName = docProcess.CurrentFolder.FullName;

            if (docProcess.CurrentFileGroup != null) //need to take filename of first file in case of fileGroup
                fileName = docProcess.CurrentFileGroup[0].FullName;

            try
            {
                switch (fieldEnum.ToUpper())
                {
                    case "ARCHIVENAMEORIGINALS":
                        if (docProcess.SelectedDocument != null)
                        {
                            // Walks up to the topmost parent document and matches that root's
                            // stored name against the original imported files.
                            var temp = docProcess.SelectedDocument;

                            while (temp.Parent != null)
                            {
                                temp = temp.Parent;
                            }

                            var ptemp = temp;
                            var tdoc = docProcess.OriginalImportedFiles.FirstOrDefault(p => p.StoredFullName.Equals(ptemp.StoredFullName));

                            if (tdoc != null)
                                sValue = tdoc.ArchivedOrgPage;
                            else
                                sValue = "";
                        }
                        else
                        {
                            // Without a selected document all archived names are joined; a
                            // separator is added only when both the text so far and the new name
                            // are non-empty, so empty names leave no stray |.
                            foreach (var doc in docProcess.OriginalImportedFiles)
                                sValue += (!string.IsNullOrEmpty(sValue) && !string.IsNullOrEmpty(doc.ArchivedOrgPage) ? "|" : "") + doc.ArchivedOrgPage;
                        }

                        // Returns the token itself so the placeholder survives in the output;
                        // ConvertText does not rescan inserted values, so it stays until another
                        // pass.
                        if (string.IsNullOrEmpty(sValue)) //Set Metadata of not archived : filewritter will finish it                                        
                            sValue = "{CEARCHIVENAMEORIGINALS}";

                        break;

                    case "ARCHIVENAMEEXPORTED":
                        if (docProcess.SelectedDocument != null)
                        {
                            // Every archived medium of the document contributes one name; the
                            // batch branch does the same across all current export documents.
                            foreach (var archivedDoc in docProcess.SelectedDocument.ArchivedMedia)
                            {
                                sValue += (string.IsNullOrEmpty(sValue) ? "" : "|") + archivedDoc.ArchivedDoc;
                            }
                        }
                        else
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                foreach (var archivedDoc in doc.ArchivedMedia)
                                {
                                    sValue += (string.IsNullOrEmpty(sValue) ? "" : "|") + archivedDoc.ArchivedDoc;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(sValue)) //Set Metadata of not archived : filewritter will finish it                                        
                            sValue = "{CEARCHIVENAMEEXPORTED}";

                        break;

                    case "ANNOTATIONTEXTVALUE":
                        // The selected document's value is used when non-empty; otherwise the
                        // values of all current export documents are joined. Here a separator
                        // follows any non-empty text, so values A, empty, B give A||B, while a
                        // leading empty value adds nothing.
                        if (docProcess.SelectedDocument != null)
                            sValue = docProcess.SelectedDocument.AnnotationOutputData.TextAnnotationValue;

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                                sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + doc.AnnotationOutputData.TextAnnotationValue;
                        }

                        break;

                    case "ANNOTATIONTEXTCNTR":
                        if (docProcess.SelectedDocument != null)
                            sValue = docProcess.SelectedDocument.AnnotationOutputData.TextAnnotationCntr;

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                                sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + doc.AnnotationOutputData.TextAnnotationCntr;
                        }

                        break;

                    case "ANNOTATIONBARCODEVALUE":
                        if (docProcess.SelectedDocument != null)
                            sValue = docProcess.SelectedDocument.AnnotationOutputData.BarcodeAnnotationValue;

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                                sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + doc.AnnotationOutputData.BarcodeAnnotationValue;
                        }

                        break;

                    case "ANNOTATIONBARCODECNTR":
                        if (docProcess.SelectedDocument != null)
                            sValue = docProcess.SelectedDocument.AnnotationOutputData.BarcodeAnnotationCntr;

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                                sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + doc.AnnotationOutputData.BarcodeAnnotationCntr;
                        }

                        break;

                    case "EXTDOCUMENTID":
                        var doc1 = docProcess.SelectedDocument;
                        // The external id is an integer; empty only when no document is selected.
                        sValue = doc1?.DocumentIdExternalInt.ToString() ?? "";
                        break;

                    case "EXTDOSSIERNAME":
                        // External dossier and subset values are returned as stored on the
                        // process.
                        sValue = docProcess.ProcessNameExternal;
                        break;

                    case "EXTDOSSIERID":
                        sValue = docProcess.ProcessIdExternal;
                        break;

                   case "EXTDOSSIERCASEID":
                        sValue = docProcess.ProcessCaseIdExternal;
                        break;

                    case "EXTSUBSETID":
                        sValue = docProcess.SubSetIdExternal.ToString();
                        break;

                    case "PAGECOUNT":
                        var pageCount = 0;

                        if (docProcess.SelectedDocument != null)
                        {
                            // Sum of the stored page counts; if that is zero, each medium with OCR
                            // results adds the largest page count among its results. Example: two
                            // media with stored count 0, the first with OCR results of 2 and 3
                            // pages and the second with one of 4, give 3 + 4 = 7.
                            pageCount = docProcess.SelectedDocument.Media.Sum(p => p.PageCount);

                            if (pageCount == 0)
                            {
                                foreach (var med in docProcess.SelectedDocument.Media)
                                {
                                    if (med.OcrResults.Any())
                                        pageCount += med.OcrResults.Max(p => p.Pages.Count);
                                }
                            }
                        }
                        else
                        {
                            // Without a selected document the same rule is applied per document
                            // and the totals are summed, so one document's zero count falls back
                            // to OCR regardless of the others.
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                var tpc = doc.Media.Sum(p => p.PageCount);
                                if (tpc == 0)
                                {
                                    foreach (var med in doc.Media)
                                    {
                                        if (med.OcrResults.Any())
                                            tpc += med.OcrResults.Max(p => p.Pages.Count);
                                    }
                                }
                                pageCount += tpc;
                            }
                        }
                        sValue = pageCount + "";
                        break;

                    case "DOCUMENTINDEXGLOBAL":
                        sValue = "0";

                        if (docProcess.SelectedDocument != null)
                        {
                            // One-based position in the list of all export documents; IndexOf
                            // gives -1 when the document is absent, so an unlisted document yields
                            // 0, as does having no document.
                            var i = docProcess.AllExportDocuments.IndexOf(docProcess.SelectedDocument) + 1;
                            sValue = i.ToString();
                        }

                        break;

                    case "DOCUMENTINDEX":
                        sValue = "0";

                        if (docProcess.SelectedDocument != null)
                        {
                            // Same, but counted within the current export documents only.
                            var i = docProcess.CurrentExportDocuments.IndexOf(docProcess.SelectedDocument) + 1;
                            sValue = i.ToString();
                        }

                        break;

                    case "ARCHIVENAMEMESSAGE":
                        if (string.IsNullOrEmpty(sValue))
                        {
                            // The archived import object name, or empty when none was recorded.
                            if (docProcess.ArchivedImportObjectFileName != null)
                                sValue = docProcess.ArchivedImportObjectFileName;
                        }

                        break;

                    case "ARCHIVENAMEMESSAGEREPLY":
                        if (string.IsNullOrEmpty(sValue))
                        {
                            if (docProcess.ArchivedMessageReplyFileName != null)
                                sValue = docProcess.ArchivedMessageReplyFileName;
                        }

                        break;

                    case "USERFILENAME":
                        // Only the file-name part is kept; an empty result, whether from no
                        // document or an empty name, falls back to all current export documents
                        // joined with the same separator rule as the annotation fields.
                        if (docProcess.SelectedDocument != null)
                            sValue = Path.GetFileName(docProcess.SelectedDocument.UserFileName);

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                                sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + Path.GetFileName(doc.UserFileName);
                        }

                        break;

                    case "ORIGINALFILENAME":
                        if (docProcess.SelectedDocument != null)
                            sValue = Path.GetFileName(docProcess.SelectedDocument.OriginalFileName);

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                                sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + Path.GetFileName(doc.OriginalFileName);
                        }

                        break;

                    case "ORIGINALFILENAMENOEXTENSION":
                        // For the selected document only the first |-separated name is used; the
                        // batch fallback passes each whole stored name to the path call.
                        if (docProcess.SelectedDocument != null)
                            sValue = Path.GetFileNameWithoutExtension(docProcess.SelectedDocument.OriginalFileName.Split('|')[0].Trim());

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                                sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + Path.GetFileNameWithoutExtension(doc.OriginalFileName);
                        }

                        break;

                    case "ORIGINALFILENAMEINIT":
                        // The stored name may hold several |-separated names and the first
                        // non-empty one is used; documents with a blank name are skipped in the
                        // batch fallback.
                        if (docProcess.SelectedDocument != null && !string.IsNullOrWhiteSpace(docProcess.SelectedDocument.OriginalFileName))
                            sValue = Path.GetFileName(docProcess.SelectedDocument.OriginalFileName.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                if (!string.IsNullOrWhiteSpace(doc.OriginalFileName))
                                    sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + Path.GetFileName(doc.OriginalFileName.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());
                            }
                        }

                        break;

                    case "ORIGINALFILENAMEINITNOEXTENSION":
                        if (docProcess.SelectedDocument != null && !string.IsNullOrWhiteSpace(docProcess.SelectedDocument.OriginalFileName))
                            sValue = Path.GetFileNameWithoutExtension(docProcess.SelectedDocument.OriginalFileName.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());

                        if (string.IsNullOrEmpty(sValue))
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                if (!string.IsNullOrWhiteSpace(doc.OriginalFileName))
                                    sValue += (!string.IsNullOrEmpty(sValue) ? "|" : "") + Path.GetFileNameWithoutExtension(doc.OriginalFileName.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());
                            }
                        }
                        break;

                    case "FULLPATH":
                        // The file or folder chosen above, possibly empty.
                        sValue = fileName;
                        break;

                    case "FOLDERNAME":
                        // Folder imports use the folder name from the import info, and Ews or
                        // FileGroup imports give empty; otherwise the disk is asked whether the
                        // path is a directory (its own name) or a file (its parent's name).
                        // File.GetAttributes throws for a missing or empty path, which the catch
                        // turns into error text.
                        if (docProcess.Info.ObjectType == ImportObjectTypes.Folder)
                        {
                            sValue = docProcess.Info.FolderName;
                        }
                        else if (docProcess.Info.ObjectType == ImportObjectTypes.Ews || docProcess.Info.ObjectType == ImportObjectTypes.FileGroup)
                            sValue = "";
                        else
                        {
                            var attr = File.GetAttributes(fileName);
                            if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                                sValue = new DirectoryInfo(fileName).Name;
                            else
                                sValue = Directory.GetParent(fileName).Name;
                        }

                        break;

                    case "IMPORTOBJECTNAME":
                        // Like the folder name, but Ews imports give the subject and files give
                        // their own file name.
                        if (docProcess.Info.ObjectType == ImportObjectTypes.Folder)
                        {
                            sValue = docProcess.Info.FolderName;
                        }
                        else if (docProcess.Info.ObjectType == ImportObjectTypes.Ews)
                        {
                            sValue = docProcess.Info.Subject;
                        }
                        else
                        {
                            var attr = File.GetAttributes(fileName);
                            if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                                sValue = new DirectoryInfo(fileName).Name;
                            else
                                sValue = Path.GetFileName(fileName);
                        }

                        break;

                    case "PARENTFOLDERLVL1":
                        // Ancestors are taken from the path: for C:\In\A\B\f.pdf level 1 is B,
                        // level 2 is A and level 3 is In.
                        sValue = !string.IsNullOrWhiteSpace(fileName) ? (Directory.GetParent(fileName).Name) : "";
                        break;

                    case "PARENTFOLDERLVL2":
                        sValue = !string.IsNullOrWhiteSpace(fileName) && Directory.GetParent(fileName) != null && Directory.GetParent(fileName).Parent != null ? (Directory.GetParent(fileName).Parent.Name) : "";
                        break;

                    case "PARENTFOLDERLVL3":
                        sValue = !string.IsNullOrWhiteSpace(fileName) && Directory.GetParent(fileName) != null && Directory.GetParent(fileName).Parent != null && Directory.GetParent(fileName).Parent.Parent != null ? (Directory.GetParent(fileName).Parent.Parent.Name) : "";
                        break;

                    case "PROCESSRESULTPATH":
                        // Also resolved here so these two paths are available when PopulateField
                        // only runs the general stage.
                        if (docProcess.ISelectedWorkflow != null)
                            sValue = docProcess.ISelectedWorkflow.ProcessResultPath;
                        else
                            sValue = "";

                        break;

                    case "PROCESSRESULTPATHFULL":
                        if (docProcess.ISelectedWorkflow != null)
                            sValue = Path.Combine(docProcess.ISelectedWorkflow.ProcessResultPath, docProcess.ProcessId.ToString());
                        else
                            sValue = "";
                        break;

                    default:
                        sValue = fieldValue;
                        break;
                }

                //Apply specific formatting for certain fields
                if (fieldEnum.ToUpper().StartsWith("EXTDATERECEIVED"))
                {
                    // Reads the selected document without a null check; with none, the access
                    // fails and the catch returns error text.
                    sValue = docProcess.SelectedDocument.ExtInfoDateReceived.ToString(fieldEnum.Contains("[") ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "") : "dd/MM/yyyy HH:mm:ss");
                }

                if (fieldEnum.ToUpper().StartsWith("FILEDATETIMEMODIFIED"))
                {
                    // Only a current file that still exists gives a date, from the local
                    // last-write time; a folder or file group gives empty.
                    if (docProcess.CurrentFile != null && File.Exists(docProcess.CurrentFile.FullName))
                        sValue = new FileInfo(docProcess.CurrentFile.FullName).LastWriteTime.ToString(fieldEnum.Contains("[") ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "") : "dd/MM/yyyy HH:mm:ss");
                    else
                        sValue = "";
                }

                if (fieldEnum.ToUpper().StartsWith("FILEDATETIMECREATED"))
                {
                    if (docProcess.CurrentFile != null && File.Exists(docProcess.CurrentFile.FullName))
                        sValue = new FileInfo(docProcess.CurrentFile.FullName).CreationTime.ToString(fieldEnum.Contains("[") ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "") : "dd/MM/yyyy HH:mm:ss");
                    else
                        sValue = "";
                }

                if (fieldEnum.ToUpper().StartsWith("DOCUMENTTAGCONFIRMED"))
                {
                    // The null-conditional access gives empty when there is no document or no
                    // confirmation time.
                    sValue = docProcess.SelectedDocument?.DocumentTagConfirmed?.ToString(fieldEnum.Contains("[") ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "") : "dd/MM/yyyy HH:mm:ss") ?? "";
                }

                if (fieldEnum.ToUpper().StartsWith("DOCUMENTTEXTCLEANED"))
                {
                    sValue = "";

                    if (docProcess.SelectedDocument != null)
                    {
                        // The bracket text is passed to the optimizer as is, with 1-N when none is
                        // given; only the first OCR-type result of the first medium is used.
                        var param = fieldEnum.Contains("[") ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "") : "1-N";

                        //Takes the first OCR result of the first medium
                        var ocrResult = docProcess.SelectedDocument.Media[0].OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr);

                        if (ocrResult != null)
                        {
                            var b = new TextOptimizer();
                            sValue = b.OptimizeText(ocrResult, param);
                        }
                    }
                }

                return sValue;
            }
            catch (Exception ex)
            {
                return "Invalid use of field '" + fieldValue + "' - " + ex.Message;
            }
        }

        /// <summary>
        /// Populates an Kofax Client specific property in value
        /// </summary>
        /// <param name="fieldValue">the value to update</param>
        /// <param name="docProcess">the Process object containing the information</param>
        /// <returns>the updated value</returns>

        protected string PopulateFieldKc(string fieldValue, BaseDocumentProcess docProcess)
        {
            var sValue = fieldValue;

            // Values already resolved by earlier stages (not starting with '{') are returned as
            // they are; empty and token values go through the switch.
            if (!string.IsNullOrEmpty(sValue) && !sValue.StartsWith("{"))
                return sValue;

            var fieldEnum = fieldValue.Replace("{CE", "");
            fieldEnum = fieldEnum.Replace("}", "");

            try
            {
                switch (fieldEnum.ToUpper())
                {
                    case "KCDOCUMENTID":
                        // With a selected document every dynamic field under the exact key is
                        // joined, duplicates included; otherwise distinct non-empty values across
                        // current export documents are joined in order of first appearance.
                        if (docProcess.SelectedDocument != null)
                            sValue = string.Join("|", docProcess.SelectedDocument.DynamicFields.Where(p => p.Key.Equals("KCDOCUMENTID")).Select(q => q.Value));
                        else
                        {
                            sValue = "";
                            var pValue = new List<string>();
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                var aValue = doc.DynamicFields.Where(p => p.Key.Equals("KCDOCUMENTID"));
                                foreach (var a in aValue)
                                {
                                    if (!string.IsNullOrEmpty(a.Value) && !pValue.Contains(a.Value))
                                        pValue.Add(a.Value);
                                }
                            }

                            sValue = string.Join("|", pValue);
                        }

                        break;

                    case "KCFOLDERID":
                        // The same per-document or distinct batch rule, for the folder key.
                        if (docProcess.SelectedDocument != null)
                            sValue = string.Join("|", docProcess.SelectedDocument.DynamicFields.Where(p => p.Key.Equals("KCFOLDERID")).Select(q => q.Value));
                        else
                        {
                            sValue = "";
                            var pValue = new List<string>();
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                var aValue = doc.DynamicFields.Where(p => p.Key.Equals("KCFOLDERID"));
                                foreach (var a in aValue)
                                {
                                    if (!string.IsNullOrEmpty(a.Value) && !pValue.Contains(a.Value))
                                        pValue.Add(a.Value);
                                }
                            }

                            sValue = string.Join("|", pValue);
                        }

                        break;

                    case "KCBATCHID":
                        // The same rule again for the batch id; the batch class and name cases
                        // below follow it too.
                        if (docProcess.SelectedDocument != null)
                            sValue = string.Join("|", docProcess.SelectedDocument.DynamicFields.Where(p => p.Key.Equals("KCBATCHID")).Select(q => q.Value));
                        else
                        {
                            sValue = "";
                            var pValue = new List<string>();
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                var aValue = doc.DynamicFields.Where(p => p.Key.Equals("KCBATCHID"));
                                foreach (var a in aValue)
                                {
                                    if (!string.IsNullOrEmpty(a.Value) && !pValue.Contains(a.Value))
                                        pValue.Add(a.Value);
                                }
                            }

                            sValue = string.Join("|", pValue);
                        }
                        break;

                    case "KCBATCHCLASS":
                        if (docProcess.SelectedDocument != null)
                            sValue = string.Join("|", docProcess.SelectedDocument.DynamicFields.Where(p => p.Key.Equals("KCBATCHCLASS")).Select(q => q.Value));
                        else
                        {
                            sValue = "";
                            var pValue = new List<string>();
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                var aValue = doc.DynamicFields.Where(p => p.Key.Equals("KCBATCHCLASS"));
                                foreach (var a in aValue)
                                {
                                    if (!string.IsNullOrEmpty(a.Value) && !pValue.Contains(a.Value))
                                        pValue.Add(a.Value);
                                }
                            }

                            sValue = string.Join("|", pValue);
                        }
                        break;

                    case "KCBATCHNAME":
                        if (docProcess.SelectedDocument != null)
                            sValue = string.Join("|", docProcess.SelectedDocument.DynamicFields.Where(p => p.Key.Equals("KCBATCHNAME")).Select(q => q.Value));
                        else
                        {
                            sValue = "";
                            var pValue = new List<string>();
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                var aValue = doc.DynamicFields.Where(p => p.Key.Equals("KCBATCHNAME"));
                                foreach (var a in aValue)
                                {
                                    if (!string.IsNullOrEmpty(a.Value) && !pValue.Contains(a.Value))
                                        pValue.Add(a.Value);
                                }
                            }

                            sValue = string.Join("|", pValue);
                        }
                        break;

                    default:
                        // Unknown names pass through unchanged to the message switch in
                        // PopulateField.
                        sValue = fieldValue;
                        break;
                }
            }
            catch (Exception ex)
            {
                return "Invalid use of field '" + fieldValue + "' - " + ex.Message;
            }

            return sValue;
        }

    /// <summary>
    /// Resolves fields that need no document or message. Unlike the other resolvers it returns an
    /// empty string, not the token, for unknown names, which PopulateFieldGeneral uses to decide
    /// whether to continue.
    /// </summary>
    protected string PopulateFieldBase(string fieldValue, BaseDocumentProcess docProcess)
        {
            var sValue = "";

            var fieldEnum = fieldValue.Replace("{CE", "");
            fieldEnum = fieldEnum.Replace("}", "");

            try

            {
                // Names are matched after upper-casing, so they are case-insensitive once the
                // case-sensitive '{CE' prefix is gone.
                switch (fieldEnum.ToUpper())
                {
                    case "ERRORMESSAGE":
                        if (docProcess?.Exceptions != null)
                        {
                            // One block per exception with activity type, description, settings
                            // name and message, each ending in a line break.
                            sValue = docProcess.Exceptions.Aggregate(sValue, (current, ex) => current + ($"ActivityType: {ex.ActivityContainer.ActivityType}\r\nActivityDescription: {ex.ActivityContainer.Description}\r\nActivityName: {ex.ActivityContainer.SettingsName}\r\nMessage: {ex.Exception.Message}" + Environment.NewLine));
                        }

                        break;

                    case "ERRORMESSAGECLEAN":
                        if (docProcess?.Exceptions != null)
                        {
                            // Messages are concatenated with no separator between them.
                            sValue = docProcess.Exceptions.Aggregate(sValue, (current, ex) => current + ex.Exception.Message);
                        }

                        break;

                    case "ERRORMESSAGEHTML":
                        if (docProcess?.Exceptions != null)
                        {
                            // HTML variant of the error message, one paragraph per exception.
                            sValue = docProcess.Exceptions.Aggregate(sValue, (current, ex) => current + ($"<p><strong>ActivityType:</strong> {ex.ActivityContainer.ActivityType}<br /> <br /><strong>ActivityDescription: </strong>{ex.ActivityContainer.Description}<br /><br /><strong>ActivityName:</strong> {ex.ActivityContainer.SettingsName}<br /><br /><strong>Message:</strong> {ex.Exception.Message}</strong></p>" + Environment.NewLine));
                        }

                        break;

                    case "ERRORSTACKTRACE":
                        if (docProcess?.Exceptions != null)
                        {
                            // Each stack trace is followed by a line break.
                            sValue = docProcess.Exceptions.Aggregate(sValue, (current, ex) => current + ex.Exception.StackTrace + Environment.NewLine);
                        }

                        break;

                    case "ERRORDOCUMENTSLIST":
                        // One line per failed document, joined with line breaks; the activity name
                        // and note come from the document's state.
                        sValue += String.Join(Environment.NewLine, docProcess.AllExportDocumentsError.Select(p => $"Activity: {p.DocumentState.ActivityName} - Filename: {p.OriginalFileName} - Message: {p.DocumentState.Note}"));
                        break;

                    case "ERRORDOCUMENTSLISTHTML":
                       foreach (var file in docProcess.AllExportDocumentsError)
                        {
                            // HTML variant listing both the original and the internal file name of
                            // each failed document.
                            sValue += $"<p><strong>Activity:</strong> {file.DocumentState.ActivityName}<br /> <strong>Original filename: </strong>{file.OriginalFileName}<br /><strong>Internal filename:</strong> {file.DocumentState.FileName}<br /><strong>Message:</strong> {file.DocumentState.Note}</strong></p><br /> <br />";
                        }
                        break;

                    case "ACCOUNTNAME":
                        if(docProcess!= null && docProcess.AccountSettings != null)
                            sValue = docProcess.AccountSettings.Name;
                        else
                            sValue = "No account exists at this point";
                        break;

                    case "RULENAME":
                        // Empty when there is no process or import info.
                        sValue = docProcess?.Info?.RulesString ?? "";
                        break;

                    case "WORKFLOWNAME":
                        var temp = docProcess?.AccountSettings?.SelectedWorkflow;

                        //In Some cases (document validation) the selectedworkflow is not populated as DocumentProcess is 
                        //cloned over and over. The workflow is set at this time at document level. It makes sense most of the
                        //time to take the workflow information from the workflow.

                        if (temp == null && docProcess != null )
                            sValue = ProfilesCollection.WorkflowProfiles.FirstOrDefault(p => p.Id==docProcess.WorkflowId)?.Name ?? "";
                        else
                            sValue = docProcess?.AccountSettings?.SelectedWorkflow?.Name ?? "";

                        break;

                    case "REPORTPROCESSID":
                        // "0" only when there is no process.
                        sValue = docProcess?.ProcessId.ToString() ?? "0";
                        break;

                    case "REPORTOBJECTID":
                        // Stays empty when there is no process.
                        if (docProcess != null) sValue = docProcess.ImportedObjectId.ToString();
                        break;

                    case "CORRUPTEDPROCESSIDLIST":
                        {
                            // Builds an HTML table with one row per corrupted process showing its
                            // id and the id and name of its imported object; without a list the
                            // value stays empty.
                            if (docProcess == null || docProcess.CorruptedProcesses == null)
                                break;

                            sValue += "<table style=\"width:100%\">";
                            foreach (var p in docProcess.CorruptedProcesses)
                            {
                                var c = p.ImportedObject;
                                sValue += "<tr>";
                                sValue += $"<td><b>ProcessId:</b> {p.Id}</td><td><b>MessageId:</b> {c.Id}\t\t<b>Subject:</b> {c.Name}</td>";
                                sValue += "</tr>";
                            }
                                
                            sValue += "</table>";
                        }
                        break;

                    case "GUID":
                        {
                            // A new GUID per call; because ConvertText replaces all copies at
                            // once, repeated {CEGuid} tokens in one text share a value, while
                            // separate conversions differ.
                            var tempId = Guid.NewGuid();
                            sValue = tempId.ToString();

                            break;
                        }

                    case "GUIDGLOBAL":
                        {
                            // The process Id, so every conversion within one process gives the
                            // same value.
                            var tempId = docProcess.Id;
                            sValue = tempId.ToString();

                            break;
                        }
                }

                //Apply specific formatting for certain fields
                var fte = fieldEnum.ToUpper();
                // Example {CECurrentDate[yyyyMMdd]}; these tokens read the clock at resolution
                // time, IMPORTDATE included.
                if (fte.StartsWith("CURRENTDATE"))
                {
                    sValue = DateTime.Now.ToString(fieldEnum.Contains("[")
                        ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "")
                        : "dd/MM/yyyy");
                }

                if (fte.StartsWith("CURRENTTIME"))
                {
                    sValue = DateTime.Now.ToString(fieldEnum.Contains("[")
                        ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "")
                        : "HH:mm:ss");
                }

                // The default timestamp has 17 digits: 4 for the year, 2 each for month, day,
                // hour, minute and second, and 3 for milliseconds.
                if (fte.StartsWith("TIMESTAMP"))
                {
                    sValue = DateTime.Now.ToString(fieldEnum.Contains("[")
                        ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "")
                        : "yyyyMMddHHmmssfff");
                }

                if (fte.StartsWith("IMPORTDATE"))
                {
                    sValue = DateTime.Now.ToString(fieldEnum.Contains("[")
                        ? fieldEnum.Substring(fieldEnum.IndexOf("[") + 1).Replace("]", "")
                        : "dd/MM/yyyy HH:mm:ss");
                }
            }
            catch (Exception ex)
            {
                // As elsewhere, a failure such as an invalid format string becomes the returned
                // text.
                return "Invalid use of field '" + fieldValue + "' - " + ex.Message;
            }

            return sValue;
        }

        /// <summary>
        /// Removes invalid characters from a string
        /// </summary>
        /// <param name="s">The string to clean of invalid characters</param>
        /// <param name="keepBackSlash">If true, a backslash within the string s will be kept</param>
        /// <returns>Returns s without the invalid characters for use within a filename context ("path")</returns>
        protected string RemoveInvalidPathChars(string s, bool keepBackSlash)
        {
            // Null, empty and whitespace-only input gives an empty string.
            if (string.IsNullOrWhiteSpace(s))
                return "";

            var val = "";

            // The invalid set depends on the platform: on Windows it includes \, /, :, quotes,
            // wildcards and control characters, on Linux only / and the null character.
            var ca = Path.GetInvalidFileNameChars();

            foreach (var c in s)
            {
                if (ca.Contains(c))
                {
                    // keepBackSlash keeps ':' as well, so drive letters survive, and the directory
                    // separator of the system ('/' on Linux). On Windows, "C:\a?b" gives "C:\ab"
                    // with true and "Cab" with false.
                    if ((c.Equals('\\') || c.Equals(':') || c.Equals(Path.DirectorySeparatorChar)) && keepBackSlash)
                    {
                        //keep it
                    }
                    else
                        continue;
                }

                // Characters outside the invalid set are appended unchanged, in order.
                val += c;
            }

            return val;
        }

        /// <summary>
        /// Drops every invalid file-name character, separators included, with no exception for
        /// backslash or colon and no shortcut for empty input.
        /// </summary>
        protected string RemoveInvalidSharepointChars(string s)
        {
            var val = "";

            var ca = Path.GetInvalidFileNameChars();

            foreach (var c in s)
            {
                if (!ca.Contains(c))
                {
                    val += c;
                }
            }

            return val;
        }
    }
}
