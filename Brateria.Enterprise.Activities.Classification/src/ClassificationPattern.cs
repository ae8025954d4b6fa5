/*
 * Defines one node of a classification tree that decides which document types a workflow document
 * belongs to. A node either tests a condition (locator hit, extraction field value, origin,
 * position among siblings, file name, script or classifier) or, when MatchLogic is Result, carries
 * a result. GetClassificationResult tests a condition node and, if it holds, collects results from
 * its children depth-first. The MatchLogic and ClassificationType setters swap
 * ClassificationTypeObject to match the chosen kind, so both must be set before that object is
 * filled, as LoadFromXml does. The other methods recurse through Patterns to save, validate, store
 * items and find or rename scripts and component ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;
using System.Threading;
using Brateria.Enterprise.Activities.Classification.Settings.ClassificationType;
using System.IO;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using System.Reflection;


namespace Brateria.Enterprise.Activities.Classification.Settings
{
    /// <summary>
    /// defines a classification
    /// </summary>
    [Serializable]
    public class ClassificationPattern : IPattern
    {
        /// <summary>
        /// constructor
        /// </summary>
        public ClassificationPattern()
        {
            // Only the child list is created here; ClassificationTypeObject stays null until
            // MatchLogic or ClassificationType is assigned, which SaveToXml allows for but most
            // other methods do not check.
            Patterns = new List<ClassificationPattern>();
        }

        /// <summary>
        /// Backing field for MatchLogic, so the setter can swap ClassificationTypeObject before the
        /// new value is stored.
        /// </summary>
        private MatchLogic _logic;

        /// <summary>
        /// Classification Id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// analog to ClassificationType accessor such that XMLSerializer does not serialize, useful for Angular UI
        /// </summary>
        public string PatternTypeString
        {
            // Returns the enum member name, for example "Script", rather than the integer that
            // SaveToXml writes.
            get => ClassificationType.ToString();
            // Enum.Parse is case-sensitive here and throws on a name that is not a
            // ClassificationTypes member. A valid name goes through the ClassificationType setter,
            // so ClassificationTypeObject is replaced as well.
            set => ClassificationType = (ClassificationTypes)Enum.Parse(typeof(ClassificationTypes), value);
        }

        /// <summary>
        /// should all results result also in a result or
        /// </summary>
        public MatchLogic MatchLogic
        {
            get => _logic;
            set
            {
                // A Result node carries a ClassificationTypeResult as its type object.
                // ClassificationType is left as it was and is not read by GetClassificationResult
                // for Result nodes.
                if (value == MatchLogic.Result)
                {
                    // An existing result object is kept, so switching to Result twice does not
                    // lose its document type id or optional flag.
                    if (ClassificationTypeObject is not ClassificationTypeResult)
                    {
                        ClassificationTypeObject = new ClassificationTypeResult();
                    }
                }
                else
                {
                    // The ClassificationType setter only rebuilds the object when the value
                    // changes. If the type is already All but the object is still a
                    // ClassificationTypeResult, the check below is what replaces it.
                    ClassificationType = ClassificationTypes.All;
                    if (ClassificationTypeObject is not ClassificationTypeAll)
                    {
                        ClassificationTypeObject = new ClassificationTypeAll();
                    }
                }
                // Stored last, after the type object has been made consistent with the new logic.
                this._logic = value;
            }
        }

        /// <summary>
        /// All sub conditions if MatchLogic states match
        /// including a result(s) while no result 'at this level' is included at Condition of this instance
        /// </summary>
        public List<ClassificationPattern> Patterns { get; set; }

        /// <summary>
        /// Backing field for ClassificationType. Its starting value is the enum default, so
        /// assigning that default to a fresh instance creates no type object.
        /// </summary>
        private ClassificationTypes _classificationType;

        /// <summary>
        /// type of this classification
        /// </summary>
        public ClassificationTypes ClassificationType
        {
            get => _classificationType;
            set
            {
                // Reassigning the current type keeps the existing object and its settings. Only a
                // real change discards them and creates an empty object of the new kind.
                if (_classificationType != value)
                {
                    _classificationType = value;

                    ActivityProcessType classificationTypeObject = _classificationType switch
                    {
                        ClassificationTypes.Locator => new ClassificationTypeLocator(),
                        ClassificationTypes.ExtractionField => new ClassificationTypeField(),
                        ClassificationTypes.Origin => new ClassificationTypeOrigin(),
                        ClassificationTypes.IndexInParent => new ClassificationTypeIndex(),
                        ClassificationTypes.OriginalFileName => new ClassificationTypeFileName(),
                        ClassificationTypes.Script => new ClassificationTypeScript(),
                        ClassificationTypes.Classifier => new ClassificationTypeClassifier(),
                        ClassificationTypes.All => new ClassificationTypeAll(),
                        _ => throw new Exception("Unknown classification type: " + _classificationType.ToString()),
                    };
                    // Any earlier settings, such as a locator or script class, are dropped along
                    // with the old object.
                    ClassificationTypeObject = classificationTypeObject;
                }
            }
        }

        /// <summary>
        /// holds the specific object for ClassificationType, which suffices if this classification type does not need any parameters
        /// </summary>
        public ActivityProcessType ClassificationTypeObject { get; set; }

        /// <summary>
        /// returns all Extraction fields in this classification chain
        /// </summary>
        /// <param name="extractionFields"></param>
        public void GetAllExtractionFields(List<string> extractionFields)
        {
            // Pre-order walk: this node's field name is added before those of its children, and
            // duplicates are kept.
            if (ClassificationTypeObject is ClassificationTypeField field)
            {
                extractionFields.Add(field.ExtractionFieldName);
            }
            Patterns.ForEach(p => p.GetAllExtractionFields(extractionFields));
        }

        /// <summary>
        /// saves the classification to xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            // Writes the enums as integers and nests each child's element, so the whole subtree
            // ends up in one element.
            XmlElement xn = xml.CreateElement("ClassificationPattern");

            XmlElement xeId = xml.CreateElement("Id");
            xeId.InnerText = this.Id.ToString();
            xn.AppendChild(xeId);

            XmlElement xeMatchLogic = xml.CreateElement("MatchLogic");
            xeMatchLogic.InnerText = ((int)MatchLogic).ToString();
            xn.AppendChild(xeMatchLogic);

            XmlElement xeClassificationType = xml.CreateElement("ClassificationType");
            xeClassificationType.InnerText = ((int)ClassificationType).ToString();
            xn.AppendChild(xeClassificationType);

            // A node whose type was never set is saved without a type element.
            if (ClassificationTypeObject != null)
            {
                xn.AppendChild(this.ClassificationTypeObject.SaveToXml(xml));
            }

            // The Patterns element is written even when there are no children, giving LoadFromXml
            // a steady Patterns/ClassificationPattern path.
            XmlNode xnPatterns = xml.CreateElement("Patterns");
            xn.AppendChild(xnPatterns);

            foreach (ClassificationPattern csp in this.Patterns)
            {
                xnPatterns.AppendChild(csp.SaveToXml(xml));
            }

            return xn;
        }

        /// <summary>
        /// loads the classification from xml
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public IPattern LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Order matters here. MatchLogic must be set first, because its setter forces the type
            // to All for condition nodes or puts in a result object for Result nodes.
            this.Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            this.MatchLogic = (MatchLogic)SettingsLoader.LoadInteger(xnMain, "MatchLogic", optional);
            var classType = (ClassificationTypes)SettingsLoader.LoadInteger(xnMain, "ClassificationType", optional);
            // For Result nodes the stored ClassificationType is ignored, so the
            // ClassificationTypeResult created by the MatchLogic setter stays the type object.
            if (MatchLogic != MatchLogic.Result)
            {
                ClassificationType = classType;
            }
            // The type object created by the setters above reads its own settings from the
            // ActivityProcessType child. It must already be of the right class at this point.
            ClassificationTypeObject.LoadFromXml(xnMain.SelectSingleNode("ActivityProcessType"), optional);

            // Each child is built and loaded recursively and appended to the current Patterns
            // list. Children already in the list are kept.
            XmlNodeList xnl = xnMain.SelectNodes("Patterns/ClassificationPattern");
            foreach (XmlNode xn in xnl)
            {
                ClassificationPattern csp = new ClassificationPattern();
                Patterns.Add(csp.LoadFromXml(xn, optional) as ClassificationPattern);
            }

            return this;
        }

        /// <summary>
        /// recurvise/composite design pattern
        /// evaluates condition of ClassificationType and the condition type (Condition or Result)
        /// checks if (all/any) subconditions match
        /// recursively checks if it should perform action or we need to dig deeper
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="progress"></param>
        /// <param name="ct"></param>
        /// <param name="docProcess"></param>
        /// <returns></returns>
        public List<ClassificationTypeResult> GetClassificationResult(WorkflowDocument doc, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, List<DocumentType> docTypesAll)
        {
            // Result nodes return their own result. Condition nodes return an empty list when the
            // condition fails, and otherwise the results gathered from their children.
            List<ClassificationTypeResult> classificationTypes = [];

            switch (MatchLogic)
            {
                case MatchLogic.Condition:
                    // The tuple holds whether the condition held, document types the condition
                    // resolved itself (Script, Classifier, ExtractionField alternatives) and a
                    // confidence value.
                    var condValid = IsConditionValid(doc, progress, ct, projectId, docProcess, docTypesAll);
                    if (condValid.isValid)
                    {
                        // A first child that is a Result with an empty document type id works as a
                        // placeholder. It takes its types from the condition, and the other
                        // children are not visited. Conditions that give no types, such as All,
                        // Locator or Origin, leave the list empty here.
                        if (Patterns[0].ClassificationTypeObject is ClassificationTypeResult classRes && classRes.DocumentTypeId == Guid.Empty)
                        {
                            if (condValid.documentTypes != null)
                            {
                                foreach (var item in condValid.documentTypes)
                                {
                                    // One result per resolved type. Each copies the placeholder's
                                    // optional flag and takes the condition's confidence, for
                                    // example the classifier confidence when type step 5 of the
                                    // Classifier case matched.
                                    classificationTypes.Add(new ClassificationTypeResult() { DocumentTypeId = item.Id, IsOptionalResult = classRes.IsOptionalResult, Confidence = condValid.confidence });
                                }
                            }
                        }
                        else
                        {
                            // Children are tried in list order. Example: child A returns [X
                            // optional], child B returns [Y not optional], so the method returns
                            // [X, Y] without visiting later children.
                            foreach (ClassificationPattern item in Patterns)
                            {
                                var positiveResult = item.GetClassificationResult(doc, progress, ct, projectId, docProcess, docTypesAll);
                                if (positiveResult.Any())
                                {
                                    // if the last result is not optional, we return this result, even if we have sub conditions who match with this logic
                                    // this means subconditions will NOT override this result
                                    // add it to the calling conditions
                                    if (!positiveResult.Last().IsOptionalResult)
                                    {
                                        classificationTypes.AddRange(positiveResult);
                                        return classificationTypes;
                                    }
                                    else
                                    {
                                        // otherwise we do now add the optional result to the end of our list
                                        // if a sub condition finds a not optional result, this result will be returned
                                        classificationTypes.AddRange(positiveResult);
                                    }
                                }
                                // if we do not find any sub condition which does a result then we might rely on the optional results if there are any
                            }
                        }
                    }
                    else
                    {
                        // A failed condition ends the branch here, so none of this node's children
                        // are evaluated.
                        return classificationTypes;
                    }
                    break;

                case MatchLogic.Result:
                    // A Result node gives back its own ClassificationTypeResult instance rather
                    // than a copy.
                    classificationTypes.Add(ClassificationTypeObject as ClassificationTypeResult);
                    break;

                default:
                    throw new Exception("Unhandled MatchLogic : " + MatchLogic.ToString());
            }

            return classificationTypes;
        }

        /// <summary>
        /// evalutes the ClassificationType and gives boolean result for the condition execution
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="progress"></param>
        /// <param name="ct"></param>
        /// <param name="docProcess"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private (bool isValid, List<DocumentType> documentTypes, double confidence) IsConditionValid(WorkflowDocument doc, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, List<DocumentType> docTypesAll)
        {
            // Dispatches on the stored type and casts ClassificationTypeObject to the matching
            // settings class. These casts rely on the setter having created that class.
            switch (ClassificationType)
            {
                case ClassificationTypes.All:
                    return (true, null, 1d);

                case ClassificationTypes.Locator:
                    var classTypeLoc = ClassificationTypeObject as ClassificationTypeLocator;
                    // The locator runs on this single document with no target text and the ".*"
                    // file criteria. Any returned hit makes the condition true.
                    var resLoc = classTypeLoc.Locator.Execute(null, new List<WorkflowDocument> { doc }, docProcess.ProcessId, progress, ct, false, ".*", docProcess, false);
                    return (resLoc != null && resLoc.Count > 0, null, 1d);

                case ClassificationTypes.ExtractionField:
                    var classTypeField = ClassificationTypeObject as ClassificationTypeField;

                    // Without extraction results, or without the named field, an exception is
                    // thrown instead of returning false. Extraction has to run before this
                    // classification step.
                    if (doc.ExtractionResults != null)
                    {
                        // Field names are compared ignoring case, and the first result with a
                        // matching field name is used.
                        var ef = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(classTypeField.ExtractionFieldName, StringComparison.InvariantCultureIgnoreCase));
                        if (ef != null)
                        {
                            var extRes = ef;
                            if (!string.IsNullOrWhiteSpace(ef.Value))
                            {
                                // The formatter works on a clone, so the document's stored
                                // extraction result keeps its unformatted value. Any formatter
                                // exception makes the condition false.
                                if (classTypeField.Formatter != null)
                                {
                                    try
                                    {
                                        extRes = ObjectCopier.Clone<ExtractionResult>(ef as ExtractionResult); // clone it because we do not want to persist the formatting if main action determines valid class result
                                        classTypeField.Formatter.Execute(doc, extRes, docProcess.ProcessId, progress, ct, SrcApplications.ClassificationActivity);
                                    }
                                    catch (Exception)
                                    {
                                        return (false, null, 1d);
                                    }
                                }
                                // With a validation rule, its IsValidAny decides the outcome and
                                // no document types are returned.
                                if (classTypeField.ValidationRule != null)
                                {
                                    return (classTypeField.ValidationRule.Execute(doc, extRes, docProcess.ProcessId, progress, ct, SrcApplications.ClassificationActivity, docProcess)!.IsValidAny, null, 1d);
                                }
                                else
                                {
                                    // Without a rule, each alternative of the (possibly formatted)
                                    // result is compared, ignoring case, with document type names.
                                    // The first hit gives one type with confidence 1.
                                    foreach (var alt in extRes.Alternatives)
                                    {
                                        var dType = docTypesAll.FirstOrDefault(p => p.Name.Equals(alt.Value, StringComparison.OrdinalIgnoreCase));
                                        if (dType != null)
                                        {
                                            return (true, [dType], 1d);
                                        }
                                    }
                                    return (false, null, 0d);
                                }
                            }
                            else
                            {
                                // not filled is always a false condition
                                return (false, null, 0d);
                            }
                        }
                        throw new Exception("Extractionfield " + classTypeField.ExtractionFieldName + " does not exist for this document");
                    }

                    throw new Exception("Extraction results do not exist, please perform extraction before this process step.");

                case ClassificationTypes.Origin:
                    var classTypeOrigin = ClassificationTypeObject as ClassificationTypeOrigin;
                    // Plain equality on the document's origin; confidence is 1 on a match and 0
                    // otherwise.
                    var origValid = doc.OriginType == classTypeOrigin.OriginType;
                    return (origValid, null, origValid ? 1d : 0d);

                case ClassificationTypes.IndexInParent:
                    var classTypeIndex = ClassificationTypeObject as ClassificationTypeIndex;

                    // The sibling count is the parent's child count, or the process attachments
                    // count for a top-level document. The generator receives the configured index
                    // spec and step.
                    var indexPages = ProcessPagesGenerator.GenerateProcessPages(classTypeIndex.IndexInParent, doc.Parent?.Children.Count ?? docProcess.Attachments.Count, classTypeIndex.Step);
                    for (int i = 0; i < indexPages.Count; i++)
                    {
                        // Example: generated positions 1 and 3 become indexes 0 and 2, so the
                        // first and third sibling match.
                        indexPages[i] = indexPages[i] - 1; // our index is not 1 based but 0 based
                    }
                    if (doc.Parent != null)
                    {
                        // Position is found with IndexOf among the parent's children. A document
                        // not in that list gives -1, which no generated index matches.
                        return (indexPages.Contains(doc.Parent.Children.IndexOf(doc)), null, indexPages.Contains(doc.Parent.Children.IndexOf(doc)) ? 1d : 0d);
                    }
                    else
                    {
                        return (indexPages.Contains(docProcess.Attachments.IndexOf(doc)), null, indexPages.Contains(docProcess.Attachments.IndexOf(doc)) ? 1d : 0d);
                    }

                case ClassificationTypes.OriginalFileName:
                    var classTypeFileName = ClassificationTypeObject as ClassificationTypeFileName;
                    // The pattern is wrapped in \A and \z, so it must match the whole file name
                    // without its directory. The pattern is grouped, so a top-level
                    // alternation such as a|b is anchored as a whole. Matching ignores
                    // case and throws RegexMatchTimeoutException after Global.RegexTimeout
                    // milliseconds.
                    var fnValid = Regex.IsMatch(Path.GetFileName(doc.OriginalFileName), "\\A(?:" + classTypeFileName.Pattern + ")\\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));
                    return (fnValid, null, fnValid ? 1d : 0d);

                case ClassificationTypes.Script:
                    var classTypeScript = ClassificationTypeObject as ClassificationTypeScript;

                    // so we need to replace default project with where this compiled script is located from this project run
                    Type instScript = null;
                    // In the service the compiled scripting assembly is taken from ScriptHandler.
                    // Elsewhere it is the first loaded assembly whose full name contains the
                    // project id, and an exception is thrown when none is loaded.
                    if (Global.ExecutingAssembly == ExecutingAssembly.Service)
                    {
                        // Blocks on the compilation task until it completes, passing the
                        // cancellation token.
                        var ast = ScriptHandler.GetCompilationAssembly(ct).Result; // we can do this since the code should be compiled already, in workflow we must wait for the compilation in webend, we just get a reference to it, which should be there right away
                        // The script class is found among exported types by name, ignoring case,
                        // so only public types can be found.
                        instScript = ast.ExportedTypes.FirstOrDefault(p => p.Name.Equals(classTypeScript.ScriptClass, StringComparison.InvariantCultureIgnoreCase));
                    }
                    else
                    {
                        Assembly ast = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(projectId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");
                        instScript = ast.ExportedTypes.FirstOrDefault(p => p.Name.Equals(classTypeScript.ScriptClass, StringComparison.InvariantCultureIgnoreCase));
                    }

                    if (instScript == null)
                    {
                        throw new Exception("Script classification '" + classTypeScript.ScriptClass + "' has no corresponding class in scripting solution");
                    }
                    // Progress callbacks handed to the script: LogMsg reports as Normal, while
                    // LogInfo reports with ProgressTypes.Obsolete.
                    var log = (string s) =>
                    {
                        progress.Report(new ProgressMessage(s, docProcess.ProcessId, ProgressTypes.Normal));
                    };

                    var logerr = (string s) =>
                    {
                        progress.Report(new ProgressMessage(s, docProcess.ProcessId, ProgressTypes.Obsolete));
                    };

                    // Creating the instance needs a public parameterless constructor, and the cast
                    // throws if the class does not derive from ClassificationScriptBase.
                    ClassificationScriptBase cs = (ClassificationScriptBase)Activator.CreateInstance(instScript); // ScriptBase = base class for all scripts
                    cs.LogInfo = logerr;
                    cs.LogMsg = log;
                    cs.CancellationToken = ct;
                    // The script gets a fresh process wrapper built from the current process, so
                    // it can see the batch as well as the document.
                    cs.Batch = new SCProcess();
                    cs.Batch.Initialize(docProcess);

                    List<string> resActions = null;
                    // The script gets the wrapped document and every document type name, and
                    // returns the names it picks.
                    resActions = cs.Classify(new SCDocument(doc), docTypesAll.Select(p => p.Name).ToList());

                    if (resActions != null && resActions.Any())
                    {
                        var docTypes = new List<DocumentType>();
                        foreach (var res in resActions)
                        {
                            // Returned names must match a document type exactly, including case.
                            // One unknown name throws and discards every type already resolved.
                            var dType = docTypesAll.FirstOrDefault(p => p.Name.Equals(res, StringComparison.Ordinal));
                            if (dType != null)
                            {
                                docTypes.Add(dType);
                            }
                            else
                            {
                                throw new Exception("Returned script documentType " + res + " does not exist");
                            }
                        }
                        return (true, docTypes, 1d);
                    }
                    else
                    {
                        // A null or empty list from the script means the condition did not hold.
                        return (false, null, 0d);
                    }

                case ClassificationTypes.Classifier:
                    var clfr = ClassificationTypeObject as ClassificationTypeClassifier;
                    ClassifierResult resValid = null;

                    // A classifier whose locator does not implement IClassificationLocator fails
                    // the condition quietly rather than throwing.
                    if (clfr.Locator is not IClassificationLocator classificationLocator)
                    {
                        return (false, null, 0d);
                    }

                    var executedResults = classificationLocator.Execute(
                        targetText: null,
                        files: new List<WorkflowDocument> { doc },
                        processId: docProcess.ProcessId,
                        progress: progress,
                        ct: ct,
                        ignorePageRestrictions: false,
                        fileCriteria: ".*",
                        docProcess: docProcess,
                        stopOnFirst: false);

                    // The result is taken from the locator's Results collection after Execute, and
                    // only its first entry is used.
                    var loc = classificationLocator.Results.FirstOrDefault();

                    if (loc is null)
                    {
                        // The null-conditional call lets a missing progress reporter skip the
                        // warning and still return false.
                        progress?.Report(new ProgressMessage(
                            $"Classifier locator '{classificationLocator.Name}' returned no classification result for document '{Path.GetFileName(doc.StoredFullName)}'. The document will remain unmatched by this classification condition. Check whether OCR text was available and whether the locator OCR mode/profile allows Advanced OCR fallback for image-only documents.",
                            docProcess.ProcessId,
                            ProgressTypes.Warning));

                        return (false, null, 0d);
                    }

                    // Decision results are judged by BertClassificationCondition.Evaluate. On a
                    // match, ConfidencePercent becomes the confidence. This path returns before
                    // the persistence step, so no ClassifierResult is stored for it.
                    if (loc is IClassifierDecisionResult locResult)
                    {
                        var bertResult = BertClassificationCondition.Evaluate(
                            locResult,
                            clfr,
                            doc,
                            docProcess,
                            docTypesAll,
                            progress,
                            ct);

                        return (
                            bertResult.Matched,
                            bertResult.Types,
                            bertResult.Matched
                                ? locResult.ConfidencePercent
                                : 0);
                    }

                    if (loc is Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionListModelLocatorResult selectionListResult)
                    {
                        // The decision status picks the document type name. AutoMatch uses the
                        // predicted ProcessKey, Review maps to a fixed review name, and any other
                        // status maps to a fixed unmatched name.
                        var selectionListTypeName = selectionListResult.DecisionStatus switch
                        {
                            "AutoMatch" => selectionListResult.Prediction.ProcessKey,
                            "Review" => "__SELECTIONLIST_REVIEW__",
                            _ => "__SELECTIONLIST_UNMATCHED__"
                        };

                        // Matching is case-insensitive. A status whose name has no document type
                        // of that name fails the condition, and confidence is 100 or 0. This path
                        // also returns without persisting a ClassifierResult.
                        var selectionListType = docTypesAll.FirstOrDefault(type =>
                            type.Name.Equals(selectionListTypeName, StringComparison.OrdinalIgnoreCase));

                        return (
                            selectionListType is not null,
                            selectionListType is null ? null : [selectionListType],
                            selectionListType is null ? 0 : 100);
                    }

                    // Decision is filled only when the result is a ClassLocatorResult. Results are
                    // tied to the first medium of the document.
                    var classifierResult = new ClassifierResult
                    {
                        LocatorId = clfr.Locator.Id,
                        Confidence = loc.Confidence,
                        DocumentType = loc.Type,
                        Decision = (loc as ClassLocatorResult)?.Decision,
                        MediaFileName = doc.Media[0].FileName
                    };

                    resValid = classifierResult;

                    // 1. Persist: locator-scoped idempotent upsert on the WorkflowDocument medium
                    doc.Media[0].ClassifierResults ??= [];
                    // Earlier entries from this locator for the same media file name are removed
                    // before the new one is added, so re-running classification keeps a single
                    // entry per locator and file.
                    doc.Media[0].ClassifierResults.RemoveAll(existing =>
                        existing.LocatorId == clfr.Locator.Id &&
                        string.Equals(existing.MediaFileName, doc.Media[0].FileName, StringComparison.OrdinalIgnoreCase));
                    // The entry is stored before the confidence gate, so low-confidence results
                    // are still recorded on the medium.
                    doc.Media[0].ClassifierResults.Add(resValid);

                    // 2. Gate: if Confidence >= MinConfidence, proceed
                    if (resValid is { Confidence: var conf } && conf >= clfr.MinConfidence)
                    {
                        // 3. Apply formatter (if present) to DocumentType string
                        var docTypeString = resValid.DocumentType;
                        // The formatted value is used by the validation rule below and by the name
                        // lookup in step 5. A formatter
                        // exception makes the condition fail.
                        if (clfr.Formatter != null)
                        {
                            try
                            {
                                // Only the type string is formatted. The document and extraction
                                // result arguments are passed as null.
                                docTypeString = clfr.Formatter.FormatValue(docTypeString, null, null, ct, SrcApplications.ClassificationActivity);
                            }
                            catch (Exception)
                            {
                                return (false, null, 0d);
                            }
                        }

                        // 4. If ValidationRule present: build ExtractionResult and run it
                        if (clfr.ValidationRule != null)
                        {
                            // The rule expects an extraction result, so one is built whose value
                            // and only alternative are the formatted type string.
                            var extractionResult = new ExtractionResult { Value = docTypeString };
                            extractionResult.Alternatives.Add(new Alternative { Value = docTypeString });
                            var validResult = clfr.ValidationRule.Execute(doc, extractionResult, docProcess.ProcessId, progress, ct, SrcApplications.ClassificationActivity, docProcess);
                            // A validation rule decides validity alone and returns no document
                            // types, so a placeholder result child gets no types from this path.
                            return (validResult!.IsValidAny, null, validResult.IsValidAny ? 1d : 0d);
                        }

                        // 5. Look up DocumentType by name; valid if found
                        var resolvedType = docTypesAll.FirstOrDefault(p => p.Name.Equals(docTypeString, StringComparison.OrdinalIgnoreCase));
                        if (resolvedType != null)
                        {
                            return (true, [resolvedType], conf);
                        }
                        return (false, null, 0d);
                    }

                    return (false, null, 0d);

                default:
                    throw new Exception("Invalid classification type: " + ClassificationType.ToString());
            }
        }

        /// <summary>
        /// validates settings
        /// </summary>
        /// <param name="parentIds"></param>
        /// <returns></returns>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> lRes = [];
            // A result mapped to a document type id that is not in parentIds gives a warning.
            // Empty ids are not checked, and nothing is checked when parentIds is null.
            if (ClassificationTypeObject is ClassificationTypeResult ctr && ctr.DocumentTypeId != Guid.Empty && parentIds != null)
            {
                if (!parentIds.Contains(ctr.DocumentTypeId))
                {
                    lRes.Add(new ValidateResult("Classification Pattern has a document ID mapped which no longer exists", ValidateResult.Weights.Warning));
                }
            }
            // The type object's own checks are added next, followed by those of every child,
            // depth-first.
            lRes.AddRange(ClassificationTypeObject.Validate());
            foreach (ClassificationPattern csp in Patterns)
            {
                lRes.AddRange(csp.Validate(parentIds));
            }

            return lRes;
        }

        /// <summary>
        /// Migrates settings
        /// </summary>
        /// <param name="migration"></param>
        public void Migrate(ConfigMigration migration)
        {
        }

        /// <summary>
        /// update settings from persisted data read
        /// </summary>
        /// <param name="logic"></param>
        public void UpdateFromStored(RulePasteLogic logic)
        {
            // Script conditions restore through ApplyScript, and all other kinds through the type
            // object's UpdateFromStored. Children are then updated recursively.
            if (ClassificationTypeObject is ClassificationTypeScript scType)
            {
                scType.ApplyScript(logic);
            }
            else
            {
                this.ClassificationTypeObject.UpdateFromStored(logic);
            }

            foreach (ClassificationPattern csp in Patterns)
            {
                csp.UpdateFromStored(logic);
            }
        }

        /// <inheritdoc/>
        public void StoreItems()
        {
            // This node's type object is handled before its children, in list order. UnStoreItems
            // below walks the tree in the same order.
            ClassificationTypeObject.StoreItems();
            foreach (ClassificationPattern p in Patterns)
            {
                p.StoreItems();
            }
        }

        /// <inheritdoc/>
        public void UnStoreItems()
        {
            ClassificationTypeObject.UnStoreItems();
            foreach (ClassificationPattern p in Patterns)
            {
                p.UnStoreItems();
            }
        }

        /// <inheritdoc/>
        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // Items are yielded lazily. This node's components come first, then each child's whole
            // subtree in list order.
            foreach (IItemsCopyPaste ics in this.ClassificationTypeObject.GetChildComponents())
            {
                yield return ics;
            }

            foreach (ClassificationPattern p in this.Patterns)
            {
                foreach (IItemsCopyPaste ics in p.GetChildComponents())
                {
                    yield return ics;
                }
            }
        }

        /// <summary>
        /// Searches component for script class
        /// Helper function for new scripts
        /// </summary>
        /// <param name="scriptClass"></param>
        /// <returns></returns>
        public int HasScript(string scriptClass)
        {
            // Counts every node in the subtree whose script class matches, ignoring case. Example:
            // two matching children under a non-script root give 2.
            int cnt = 0;
            var classType = this.ClassificationTypeObject as ClassificationTypeScript;

            if (classType != null && classType.ScriptClass.Equals(scriptClass, StringComparison.OrdinalIgnoreCase))
            {
                cnt++;
            }

            foreach (ClassificationPattern p in this.Patterns)
            {
                cnt += p.HasScript(scriptClass);
            }

            return cnt;
        }

        /// <summary>
        /// Replaces string with string in all parameters
        /// </summary>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        public void ReplaceScript(string oldName, string newName)
        {
            var classType = ClassificationTypeObject as ClassificationTypeScript;
            // Matching ignores case. Every matching node in the subtree is renamed to newName
            // exactly as given.
            if (classType != null && classType.ScriptClass.Equals(oldName, StringComparison.OrdinalIgnoreCase))
            {
                classType.ScriptClass = newName;
            }

            foreach (ClassificationPattern p in Patterns)
            {
                p.ReplaceScript(oldName, newName);
            }
        }

        /// <summary>
        /// Returns whether assigned locators has this id et al
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool HasComponentId(Guid id)
        {
            // Stops at the first node whose type object reports the id, checking this node before
            // its children.
            if (ClassificationTypeObject.HasComponentId(id))
            {
                return true;
            }

            foreach (ClassificationPattern c in Patterns)
            {
                if (c.HasComponentId(id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces Fields, Locators, Classes, Validators and ExtractionFields
        /// </summary>
        /// <param name="oldId"></param>
        /// <param name="newId"></param>
        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Every node in the subtree is asked to replace the id. Each type object decides which
            // of its references change.
            ClassificationTypeObject.ReplaceComponentId(oldId, newId);
            foreach (ClassificationPattern c in Patterns)
            {
                c.ReplaceComponentId(oldId, newId);
            }
        }
    }
}
