/*
 * Holds one document-review settings profile and checks workflow documents against it. ValidateDoc
 * resets and then writes each document's review state. When type groups or per-group selections
 * exist, it checks each relevant selection against the fields that match it; otherwise it checks
 * the document's own types against fields matched by name. With UseModelReviewPolicy on,
 * classifier decisions found by GetDecision are turned into messages by GetReviewMessages, and any
 * message marks the document invalid. The rest persists the profile to and from XML and carries
 * the profile's script and its fields' stored items through copy-paste.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using System.Xml.Serialization;

namespace Brateria.Enterprise.Activities.DocReview.Settings
{
    [Serializable]
    public class DocReviewSettings : SettingsProfile, IScriptObject
    {
        /// <summary>
        /// Script folder passed to ScriptHandler when checking, storing, restoring or overwriting
        /// this profile's script.
        /// </summary>
        public const string FolderName = "DocReview";
        public const string DefaultName = "SampleDocReview";

        /// <summary>
        /// Both lists must exist before use, because validation enumerates them and LoadFromXml
        /// clears them rather than replacing them.
        /// </summary>
        public DocReviewSettings()
        {
            DocReviewFields = new List<DocReviewField>();
            TypeGroups = new List<DocReviewTypeGroup>();            
        }
        
        private InvalidDocReviewActions _invalidValidationAction;
        [ConfigurationHelp("Action taken when a document does not pass document-review validation.")]
        public InvalidDocReviewActions InvalidDocReviewAction
        {
            get { return _invalidValidationAction; }
            set { _invalidValidationAction = value; }
        }

        /// <summary>
        /// Fields are matched to document types or selections, and carry MinConfidence, IsConfirm,
        /// MinPages/MaxPages and LocatorId. SaveToXml does not write fields flagged
        /// IsDefaultSettings.
        /// </summary>
        public List<DocReviewField> DocReviewFields { get; set; }

        /// <summary>
        /// A non-empty list switches ValidateDoc to the per-selection path and limits which
        /// selections count as relevant.
        /// </summary>
        [ConfigurationHelp("Document-type selection groups shown and validated together in document review.")]
        public List<DocReviewTypeGroup> TypeGroups { get; set; }

        [ConfigurationHelp("Allows documents that still have the Unclassified document type to pass document review.")]
        public bool AllowUnclassifiedDocuments { get; set; }

        /// <summary>
        /// When true, ShouldShowBatch returns false for every batch, and Validate requires at least
        /// one field with a Locator.
        /// </summary>
        [ConfigurationHelp("Runs this profile only for training data collection. At least one document-review field must have a classifier when enabled.", ValidationHint = "At least one DocReview field must have a classifier specified.")]
        public bool IsTrainingOnlyMode { get; set; }

        [ConfigurationHelp("Show every batch in document review, including batches containing only valid documents.")]
        public bool AlwaysShowBatches { get; set; }

        /// <summary>
        /// Switches RequiresConfidenceReview from a plain MinConfidence comparison to classifier
        /// decisions, and makes ValidateDoc also fail on any review message.
        /// </summary>
        [ConfigurationHelp("Use the versioned ClassLocator risk policy for automatic document acceptance.")]
        public bool UseModelReviewPolicy { get; set; }

        [ConfigurationHelp("Export labels confirmed by a reviewer or an explicit batch confirmation for classifier training.")]
        public bool CollectReviewedTrainingData { get; set; }

        /// <summary>
        /// Validate accepts 0 to 100. LoadFromXml restores 5 when the element is absent.
        /// </summary>
        [ConfigurationHelp("Percentage of otherwise automatically accepted documents selected for independent review.")]
        public int AuditSamplePercent { get; set; } = 5;

        /// <summary>
        /// ValidateDoc also writes each document's review state. Any stops at the first document
        /// for which it returns false, so later documents are not revalidated. With
        /// AlwaysShowBatches true, no document is validated here at all.
        /// </summary>
        public bool ShouldShowBatch(IEnumerable<WorkflowDocument> documents)
        {
            if (IsTrainingOnlyMode) return false;
            return AlwaysShowBatches || documents.Any(document => !ValidateDoc(document));
        }

        [ConfigurationHelp("Primary profile tag made available to document-review processing.")]
        public string ProfileTag { get; set; }

        [ConfigurationHelp("Additional profile tag made available to document-review processing.")]
        public string ProfileTagExtra { get; set; }

        [ConfigurationHelp("Controls whether the close-batch confirmation dialog initially focuses Yes, focuses No, or is not shown.")]
        public CloseBatchDialogLogic CloseBatchDialogLogic { get; set; }

        [ConfigurationHelp("First configurable caption shown for a document in the document-review interface.")]
        public string DocumentCaption1 { get; set; }

        [ConfigurationHelp("Second configurable caption shown for a document in the document-review interface.")]
        public string DocumentCaption2 { get; set; }

        [ConfigurationHelp("Third configurable caption shown for a document in the document-review interface.")]
        public string DocumentCaption3 { get; set; }

        /// <summary>
        /// Write-only. The value is ignored unless it is a valid script class name that does not
        /// already exist, so a rejected rename leaves Name unchanged without an error.
        /// </summary>
        public string NameNoScriptUpdate
        {
            set
            {
                if (ScriptHandler.IsValidClassName(value) && !ScriptHandler.ClassNameExists(value))
                    Name = value;
            }
        }

        /// <summary>
        /// Returns whether or not this document is valid. 
        /// Sets the properties IsDocReviewValid and DocReviewErrDesc accordingly.
        /// Unless unclassified documents are allowed, a Document with the DocumentType Unclassified is considered invalid.        
        /// Overwrites all validation messages!
        /// </summary>
        public bool ValidateDoc(WorkflowDocument doc)
        {
            // The group path runs as soon as either side has groups. For example, no configured
            // TypeGroups but one selection on the document still uses ValidateDocTypeGroups.
            bool hasDocumentTypeSelection = TypeGroups.Any() || doc.DocumentReviewTypeSelections.Any();
            // Both paths return doc.IsExternalProcessValid. The review outcome itself is left in
            // doc.IsDocReviewValid and doc.DocReviewErrDesc.
            var isValid = hasDocumentTypeSelection ? ValidateDocTypeGroups(doc) : ValidateDocLegacy(doc);
            if (UseModelReviewPolicy)
            {
                // Runs after the path above, so the joined model messages replace whatever error
                // that path wrote.
                var modelMessages = GetReviewMessages(doc);
                if (modelMessages.Count > 0)
                {
                    // All messages are joined into one notification with the same "#" prefix used
                    // by the page-count messages.
                    doc.DocReviewErrDesc = new ErrorNotification("#" + string.Join(Environment.NewLine, modelMessages));
                    doc.IsDocReviewValid = false;
                    return false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Decides whether a field forces review for a selection, or for the whole document when
        /// selection is null.
        /// </summary>
        private bool RequiresConfidenceReview(WorkflowDocument doc, DocumentReviewTypeSelection selection, DocReviewField field)
        {
            if (!UseModelReviewPolicy)
            {
                // Without the policy, the selection's confidence (or the document's) is compared
                // to the field minimum. For example, 0.7 against MinConfidence 0.8 requires
                // review.
                return (selection?.ClassificationConf ?? doc.ClassificationConf) < field.MinConfidence;
            }

            var decision = GetDecision(doc, selection, field.LocatorId);
            // With the policy, review is skipped only when a decision exists, CanAutoAccept is
            // true, its label equals the selected type name (or the field's NameLastPart when
            // there is no selection, ignoring case), and the item is not audit-selected.
            return decision?.CanAutoAccept != true || !string.Equals(decision.SuggestedLabel, selection?.DocumentTypeName ?? field.NameLastPart, StringComparison.OrdinalIgnoreCase) || (selection?.IsAuditSelected ?? doc.IsClassificationAuditSelected);
        }

        /// <summary>
        /// A decision already stored on the selection wins. Otherwise every medium's classifier
        /// results are scanned in order, and the last non-null decision is taken. An empty
        /// locatorId matches any locator; a selection also requires the decision's settings id to
        /// match. Media with null results count as having none.
        /// </summary>
        public static ClassificationDecision GetDecision(WorkflowDocument doc, DocumentReviewTypeSelection selection = null, Guid locatorId = default)
        {
            return selection?.ClassificationDecision ?? (from result in doc.Media.SelectMany(medium => medium.ClassifierResults ?? new List<ClassifierResult>()) where (locatorId == Guid.Empty || result.LocatorId == locatorId) && (selection == null || result.Decision?.ClassificationSettingsId == selection.ClassificationSettingsId) select result.Decision).LastOrDefault(decision => decision != null);
        }

        /// <summary>
        /// Returns de-duplicated, possibly translated reasons why the model policy requires review.
        /// An empty list means the document can be accepted automatically.
        /// </summary>
        public List<string> GetReviewMessages(WorkflowDocument doc, Func<string, string> translate = null)
        {
            var messages = new List<string>();
            void add(string key, string fallback, params object[] arguments)
            {
                // A translation that is empty, or that comes back as the key itself, falls back to
                // the built-in English format. Arguments are formatted either way.
                var format = translate?.Invoke(key);
                if (string.IsNullOrEmpty(format) || format == key) format = fallback;
                messages.Add(string.Format(format, arguments));
            }
            // With no relevant selections, a single pass checks the fields whose DocumentTypeId or
            // name matches one of the document's types. Otherwise each relevant selection is
            // checked with its own matching fields.
            var relevantSelections = doc.DocumentReviewTypeSelections.Where(IsRelevantSelection).ToArray();
            if (relevantSelections.Length == 0)
                addFieldReview(null, DocReviewFields.Where(field => doc.DocumentTypes.Any(type => type.Id == field.DocumentTypeId || type.Name.Equals(field.NameLastPart, StringComparison.OrdinalIgnoreCase))));
            else foreach (var selection in relevantSelections) addFieldReview(selection, GetMatchingFields(selection));

            // The == binds before ??, so a selection's own true or false confirmation decides.
            // Only when it is null, or there is no selection, must the document flag be true to
            // skip.
            void addFieldReview(DocumentReviewTypeSelection selection, IEnumerable<DocReviewField> matchingFields)
            {
                if (selection?.IsDocReviewConfirmed ?? doc.IsDocReviewConfirmed == true) return;
                var fields = matchingFields.ToArray();
                // The locator of the first matching field narrows the decision search. With no
                // fields, any locator's decision is used.
                var decision = GetDecision(doc, selection, fields.FirstOrDefault()?.LocatorId ?? Guid.Empty);
                string label = decision?.SuggestedLabel ?? selection?.DocumentTypeName ?? "";
                // Only the first matching failure status produces a message. A decision that
                // passes them all goes through the else branch, where several checks can each add
                // a message.
                if (decision?.Status == ClassificationDecisionStatus.ReviewRequired) add("DR_ModelNotTrained", "No trained model is available yet; select a document type.");
                else if (decision?.Status == ClassificationDecisionStatus.MissingEvidence) add("DR_ModelNoText", "No usable document text was found.");
                else if (decision?.Status == ClassificationDecisionStatus.Failed) add("DR_ModelFailed", "Classification could not be completed; manual review is required.");
                else if (selection?.IsUnclassified == true || decision == null || decision.Status == ClassificationDecisionStatus.Disabled) add("DR_ModelNoMatch", "No matching document type was found.");
                else { if (!string.Equals(decision.SuggestedLabel, selection?.DocumentTypeName ?? fields.FirstOrDefault()?.NameLastPart, StringComparison.OrdinalIgnoreCase)) add("DR_ModelDifferentLabel", "The assigned document type differs from the original model prediction."); if (decision.Threshold.HasValue && decision.Confidence < decision.Threshold.Value) add("DR_ModelBelowThreshold", "{0}: confidence {1:P2} is below the dynamic minimum {2:P2}.", label, decision.Confidence, decision.Threshold.Value); if (!decision.IsCertified) add("DR_ModelInsufficientEvidence", "{0}: insufficient independent evidence for automatic acceptance.", label); if (!decision.MeetsModelGuards) add("DR_ModelGuard", "{0}: the model requires review because this prediction is ambiguous or unfamiliar.", label); if (decision.Threshold == null) add("DR_ModelNoThreshold", "{0}: no calibrated acceptance threshold is available.", label); }
                // Confirmation is reported even when the model would accept, with wording chosen
                // by CanAutoAccept.
                if (fields.Any(field => field.IsConfirm)) add(decision?.CanAutoAccept == true ? "DR_ModelValidConfirm" : "DR_ModelConfirm", decision?.CanAutoAccept == true ? "Classification is valid, but manual confirmation is required." : "Manual confirmation is required.");
                if (selection?.IsAuditSelected == true || (selection == null && doc.IsClassificationAuditSelected)) add("DR_ModelAudit", "Selected for independent quality review.");
                // Page counts come from the first medium only. Here MaxPages 0 removes only the
                // upper bound, so MinPages 2 with a single page still adds this message, while the
                // non-policy checks skip page counts whenever MaxPages is 0.
                if (fields.Any(field => doc.Media[0].ValidationPages.Count < field.MinPages || (field.MaxPages > 0 && doc.Media[0].ValidationPages.Count > field.MaxPages))) add("DR_ModelPageCount", "The document page count is outside the configured limits.");
            }
            // Distinct collapses identical messages produced for several selections.
            return messages.Distinct().ToList();
        }

        /// <summary>
        /// Checks the document as a whole, matching fields only by NameLastPart against the
        /// document's type names. Each failing check overwrites DocReviewErrDesc, so the last
        /// failure of the last matching field is the one reported.
        /// </summary>
        private bool ValidateDocLegacy(WorkflowDocument doc)
        {
            doc.IsDocReviewValid = true;
            doc.DocReviewErrDesc = null;

            bool isUnclassified = false;
            if (!AllowUnclassifiedDocuments)
            {
                //First Reject, if one document is unclassified
                if (doc.DocumentTypes.Any(q => q.Name.Equals("Unclassified", StringComparison.OrdinalIgnoreCase)))
                {
                    // An unclassified document gets only this message, and its field checks are
                    // skipped.
                    doc.DocReviewErrDesc = new ErrorNotification(MessageStrings.MSG_ERR_Unclassified.ToString());
                    isUnclassified = true;
                }
            }

            if (!isUnclassified)
            {
                //Check for Classification        
                var DocReviewFieldsSelection = DocReviewFields.Where(p => doc.DocumentTypes.Any(d => d.Name.Equals(p.NameLastPart, StringComparison.OrdinalIgnoreCase)));

                foreach (var field in DocReviewFieldsSelection)
                {
                    if (RequiresConfidenceReview(doc, null, field))
                    {
                        // An explicit confirmation suppresses the low-confidence message, but not
                        // the checks after it.
                        if (doc.IsDocReviewConfirmed != true)
                            doc.DocReviewErrDesc = new ErrorNotification(MessageStrings.MSG_ERR_LowConfidence.ToString(),
                                                                                    field.MinConfidence.ToString());
                    }
                    // Turning null into false must come before the next check, so a
                    // never-confirmed document fails NotConfirmed on the first field that needs
                    // confirmation.
                    if (doc.IsDocReviewConfirmed == null && field.IsConfirm == true)
                        doc.IsDocReviewConfirmed = false;

                    if (doc.IsDocReviewConfirmed == false && field.IsConfirm == true)                
                        doc.DocReviewErrDesc = new ErrorNotification(MessageStrings.MSG_ERR_NotConfirmed.ToString());

                    if (field.MaxPages != 0 && (doc.Media[0].ValidationPages.Count < field.MinPages || doc.Media[0].ValidationPages.Count > field.MaxPages))                
                        doc.DocReviewErrDesc = new ErrorNotification($"#Page count must be between {field.MinPages} and {field.MaxPages} pages");
                }
            }

            // Validity is derived only from whether any message was set above.
            if (doc.DocReviewErrDesc != null)
               doc.IsDocReviewValid = false;

            //Check if External Process was valid first
            if (doc.IsDocReviewValid && !doc.IsExternalProcessValid)
            {
                doc.DocReviewErrDesc = new ErrorNotification(MessageStrings.MSG_ERR_ExternalProcessInfo.ToString());
            }
            return doc.IsExternalProcessValid;
        }

        /// <summary>
        /// Same per-field rules as the legacy path, applied to each relevant selection. Each
        /// selection keeps its own error, while the document keeps the first selection error found.
        /// </summary>
        private bool ValidateDocTypeGroups(WorkflowDocument doc)
        {
            doc.IsDocReviewValid = true;
            doc.DocReviewErrDesc = null;
            // Placeholders must be added before selections are collected, so that uncovered
            // required groups are checked as Unclassified in the loop.
            EnsureRequiredSelections(doc);

            // Materialized so the loop and the confirmation rollup below see the same set of
            // selections.
            var relevantSelections = doc.DocumentReviewTypeSelections.Where(IsRelevantSelection).ToList();
            foreach (var selection in relevantSelections)
            {
                selection.IsDocReviewValid = true;
                selection.DocReviewErrDesc = null;

                // Unclassified selections skip field checks, exactly as the legacy path does for
                // unclassified documents.
                if (!AllowUnclassifiedDocuments && selection.IsUnclassified)
                {
                    selection.DocReviewErrDesc = new ErrorNotification(MessageStrings.MSG_ERR_Unclassified.ToString());
                }
                else
                {
                    var matchingFields = GetMatchingFields(selection);
                    foreach (var field in matchingFields)
                    {
                        if (RequiresConfidenceReview(doc, selection, field))
                        {
                            if (selection.IsDocReviewConfirmed != true)
                                selection.DocReviewErrDesc = new ErrorNotification(MessageStrings.MSG_ERR_LowConfidence.ToString(),
                                                                                    field.MinConfidence.ToString());
                        }

                        if (selection.IsDocReviewConfirmed == null && field.IsConfirm == true)
                            selection.IsDocReviewConfirmed = false;

                        if (selection.IsDocReviewConfirmed == false && field.IsConfirm == true)
                            selection.DocReviewErrDesc = new ErrorNotification(MessageStrings.MSG_ERR_NotConfirmed.ToString());

                        if (field.MaxPages != 0 && (doc.Media[0].ValidationPages.Count < field.MinPages || doc.Media[0].ValidationPages.Count > field.MaxPages))
                            selection.DocReviewErrDesc = new ErrorNotification($"#Page count must be between {field.MinPages} and {field.MaxPages} pages");
                    }
                }

                if (selection.DocReviewErrDesc != null)
                {
                    selection.IsDocReviewValid = false;
                    doc.IsDocReviewValid = false;
                    // The first failing selection's message is kept. Later failures mark the
                    // document invalid without replacing it.
                    if (doc.DocReviewErrDesc == null)
                        doc.DocReviewErrDesc = selection.DocReviewErrDesc;
                }
            }

            // Rollup: any false wins, then any true, else null. For example, selections true, null
            // and false give false; true and null give true.
            if (relevantSelections.Any(p => p.IsDocReviewConfirmed == false))
                doc.IsDocReviewConfirmed = false;
            else if (relevantSelections.Any(p => p.IsDocReviewConfirmed == true))
                doc.IsDocReviewConfirmed = true;
            else
                doc.IsDocReviewConfirmed = null;

            if (doc.IsDocReviewValid && !doc.IsExternalProcessValid)
            {
                doc.DocReviewErrDesc = new ErrorNotification(MessageStrings.MSG_ERR_ExternalProcessInfo.ToString());
            }
            return doc.IsExternalProcessValid;
        } //ValidateDocTypeGroups

        /// <summary>
        /// Adds an Unclassified placeholder with confidence 0 for each required group that no
        /// selection on the document covers.
        /// </summary>
        private void EnsureRequiredSelections(WorkflowDocument doc)
        {
            var required = TypeGroups.Where(p => p.IsRequired);
            // When the document already has any selection, only the groups it does not cover yet
            // pass this filter, so each uncovered required group gets a placeholder.
            if (doc.DocumentReviewTypeSelections.Any())
                required = required.Where(group => !doc.DocumentReviewTypeSelections.Any(selection => IsSelectionForGroup(selection, group)));

            foreach (var group in required)
            {
                // Rechecked per group because a placeholder just added can already cover a later
                // required group that shares its ClassificationSettingsId.
                if (doc.DocumentReviewTypeSelections.Any(p => IsSelectionForGroup(p, group)))
                    continue;
                doc.DocumentReviewTypeSelections.Add(new DocumentReviewTypeSelection()
                {
                    GroupId = group.Id,
                    GroupName = group.DisplayName,
                    ClassificationSettingsId = group.ClassificationSettingsId,
                    DocumentTypeId = new Guid("11111111-1111-1111-1111-111111111111"),
                    DocumentTypeName = "Unclassified",
                    DocumentTypeDisplayName = "Unclassified",
                    ClassificationConf = 0
                });
            }
        }

        /// <summary>
        /// With no groups configured, every selection is relevant.
        /// </summary>
        private bool IsRelevantSelection(DocumentReviewTypeSelection selection)
        {
            return !TypeGroups.Any() || TypeGroups.Any(p => IsSelectionForGroup(selection, p));
        }

        /// <summary>
        /// A selection belongs to a group by group id, by classification settings id, or, when it
        /// has no GroupId, by a settings id equal to the group's Id.
        /// </summary>
        private static bool IsSelectionForGroup(DocumentReviewTypeSelection selection, DocReviewTypeGroup group)
        {
            return selection.GroupId == group.Id
                || selection.ClassificationSettingsId == group.ClassificationSettingsId
                || (selection.GroupId == Guid.Empty && selection.ClassificationSettingsId == group.Id);
        }

        private IEnumerable<DocReviewField> GetMatchingFields(DocumentReviewTypeSelection selection)
        {
            // A field must fit both the selection's group and its document type.
            return DocReviewFields.Where(field => IsFieldForGroup(field, selection) && IsFieldForDocumentType(field, selection));
        }

        private static bool IsFieldForGroup(DocReviewField field, DocumentReviewTypeSelection selection)
        {
            // A field with neither a group nor a settings id applies to selections of every group.
            if (field.GroupId == Guid.Empty && field.ClassificationSettingsId == Guid.Empty)
                return true;
            return field.GroupId == selection.GroupId
                || field.ClassificationSettingsId == selection.ClassificationSettingsId
                || (selection.GroupId == Guid.Empty && field.GroupId == selection.ClassificationSettingsId);
        }

        private static bool IsFieldForDocumentType(DocReviewField field, DocumentReviewTypeSelection selection)
        {
            // A set DocumentTypeId takes precedence. The case-insensitive name comparison is used
            // only when the id is empty.
            if (field.DocumentTypeId != Guid.Empty)
                return field.DocumentTypeId == selection.DocumentTypeId;
            return string.Equals(field.NameLastPart, selection.DocumentTypeName, StringComparison.OrdinalIgnoreCase);
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type, and the base profile data goes in
            // first. Enums are written as integers and booleans as "True"/"False".
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            xnMain = base.SaveBaseToXml(xml, xnMain);
            XmlElement xn = xml.CreateElement("InvalidDocReviewAction");
            xn.InnerText = ((int)InvalidDocReviewAction).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ProfileTag");
            xn.InnerText = ProfileTag;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ProfileTagExtra");
            xn.InnerText = ProfileTagExtra;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("AllowUnclassifiedDocuments");
            xn.InnerText = AllowUnclassifiedDocuments.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("IsTrainingOnlyMode");
            xn.InnerText = IsTrainingOnlyMode.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("AlwaysShowBatches");
            xn.InnerText = AlwaysShowBatches.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("UseModelReviewPolicy");
            xn.InnerText = UseModelReviewPolicy.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("CollectReviewedTrainingData");
            xn.InnerText = CollectReviewedTrainingData.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("AuditSamplePercent");
            xn.InnerText = AuditSamplePercent.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("CloseBatchDialogLogic");
            xn.InnerText = ((int)CloseBatchDialogLogic).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("DocumentCaption1");
            xn.InnerText = DocumentCaption1;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("DocumentCaption2");
            xn.InnerText = DocumentCaption2;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("DocumentCaption3");
            xn.InnerText = DocumentCaption3;
            xnMain.AppendChild(xn);

            // Each group and field writes its own element. LoadFromXml reads them back through the
            // TypeGroups/TypeGroup and Fields/Field paths.
            XmlNode xTypeGroups = xml.CreateElement("TypeGroups");
            xnMain.AppendChild(xTypeGroups);
            foreach (var typeGroup in TypeGroups)
            {
                xTypeGroups.AppendChild(typeGroup.SaveToXml(xml));
            }

            XmlNode xEverything = xml.CreateElement("Fields");
            xnMain.AppendChild(xEverything);
            foreach (var field in DocReviewFields.Where(p => !p.IsDefaultSettings))
            {
                xEverything.AppendChild(field.SaveToXml(xml));
            }

            return xnMain;
        }
        /// <summary>
        /// Overwrites every property from the node. The four policy-related flags always load as
        /// optional, whatever optional says, so older XML without them still loads. Returns this.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);

            ProfileTag = SettingsLoader.LoadString(xnMain, "ProfileTag", optional);
            ProfileTagExtra = SettingsLoader.LoadString(xnMain, "ProfileTagExtra", optional);
            AllowUnclassifiedDocuments = SettingsLoader.LoadBoolean(xnMain, "AllowUnclassifiedDocuments", optional);
            IsTrainingOnlyMode = SettingsLoader.LoadBoolean(xnMain, "IsTrainingOnlyMode", optional);
            AlwaysShowBatches = SettingsLoader.LoadBoolean(xnMain, "AlwaysShowBatches", true);
            UseModelReviewPolicy = SettingsLoader.LoadBoolean(xnMain, "UseModelReviewPolicy", true);
            CollectReviewedTrainingData = SettingsLoader.LoadBoolean(xnMain, "CollectReviewedTrainingData", true);
            // A missing element keeps the documented default of 5 instead of going through
            // LoadInteger.
            AuditSamplePercent = xnMain.SelectSingleNode("AuditSamplePercent") == null ? 5 : SettingsLoader.LoadInteger(xnMain, "AuditSamplePercent", true);
            CloseBatchDialogLogic = (CloseBatchDialogLogic)SettingsLoader.LoadInteger(xnMain, "CloseBatchDialogLogic", optional);

            DocumentCaption1 = SettingsLoader.LoadString(xnMain, "DocumentCaption1", optional);
            DocumentCaption2 = SettingsLoader.LoadString(xnMain, "DocumentCaption2", optional);
            DocumentCaption3 = SettingsLoader.LoadString(xnMain, "DocumentCaption3", optional);

            var xnTypeGroupsList = xnMain.SelectNodes("TypeGroups/TypeGroup");
            // Both lists are cleared before refilling, so loading into an existing profile
            // replaces its groups and fields instead of appending.
            TypeGroups.Clear();
            foreach (XmlNode xnTypeGroup in xnTypeGroupsList)
            {
                TypeGroups.Add(new DocReviewTypeGroup().LoadFromXml(xnTypeGroup, optional));
            }

            var xnFieldList = xnMain.SelectNodes("Fields/Field");
            DocReviewFields.Clear();
            foreach (XmlNode xnField in xnFieldList)
            {
                var field = new DocReviewField();
                DocReviewFields.Add(field.LoadFromXml(xnField, optional));
            }

            InvalidDocReviewAction = (InvalidDocReviewActions)SettingsLoader.LoadInteger(xnMain, "InvalidDocReviewAction", optional);

            return this;
        }
        /// <summary>
        /// Collects configuration problems. The script class check runs only inside the designer.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = new List<ValidateResult>();

            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                var error = ScriptHandler.GetScriptClassValidationError(Name, FolderName, false);
                if (error != null) result.Add(new ValidateResult(error, ValidateResult.Weights.None));
            }


            if (IsTrainingOnlyMode)
            {
                var fieldList = DocReviewFields.Where(f => f.Locator != null);
                if (!fieldList.Any()) result.Add(new ValidateResult("At least one DocReview field must have a classifier specified when Training Only Mode is enabled.", ValidateResult.Weights.None));
            }

            // Range check that matches the 0 to 100 meaning of a percentage.
            if (AuditSamplePercent < 0 || AuditSamplePercent > 100)
                result.Add(new ValidateResult("Audit sample percentage must be between 0 and 100.", ValidateResult.Weights.None));

            return result;
        }

        public override void Migrate(ConfigMigration migration)
        {
           
        }

        /// <summary>
        /// First throws InvalidOperationException when no field has exactly this name, compared
        /// case-sensitively, and only the first match is removed.
        /// </summary>
        public void RemoveDocumentField(string name)
        {
            var f = this.DocReviewFields.First(p => p.Name.Equals(name));
            this.DocReviewFields.Remove(f);
        }


        /// <summary>
        /// Holds the profile script text between StoreItems and UpdateFromStored, and is cleared by
        /// UnStoreItems.
        /// </summary>
        public string StoredScript { get; set; } = null;

        /// <summary>
        /// Fields are restored first, so Cancel still applies each field's own UpdateFromStored
        /// before returning.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            foreach (var field in DocReviewFields)
            {
                field.UpdateFromStored(logic);
            }
            if (!string.IsNullOrWhiteSpace(StoredScript))
            {
                switch (logic)
                {
                    case RulePasteLogic.Cancel: return;
                    case RulePasteLogic.Keep:
                        // Keep and Duplicate both add the script under this profile's Name and
                        // differ only in the first flag passed to AddDocument.
                        ScriptHandler.AddDocument(FolderName, Name, StoredScript, false, true);
                        break;
                    case RulePasteLogic.Duplicate:
                        ScriptHandler.AddDocument(FolderName, Name, StoredScript, true, true);
                        break;
                    case RulePasteLogic.Overwrite:
                        ScriptHandler.OverwriteDocument(FolderName, Name, StoredScript);
                        break;
                    default: break;
                }
            }
            else
            {
                // With no stored script text, the script document for this Name is removed.
                ScriptHandler.DocumentRemove(Name);
            }
        }

        /// <summary>
        /// Captures the profile script and each field's items so they can travel with a copied
        /// profile.
        /// </summary>
        public override void StoreItems()
        {
            //Stores Global Doc Review Script
            StoredScript = ScriptHandler.DocumentLoadAndGetText(Name, FolderName, "", false, true);
            foreach (var f in DocReviewFields)
            {
                f.StoreItems();
            }
        }
        public override void UnStoreItems()
        {
            //UnStores Global Doc Review Script
            StoredScript = null;
            foreach (var f in DocReviewFields)
            {
                f.UnStoreItems();
            }
        }


        /// <summary>
        /// Yields lazily, with the base components first and then each field's components in list
        /// order.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var item in base.GetChildComponents())
                yield return item;

            foreach (var e in DocReviewFields)
            {
                foreach (var item in e.GetChildComponents())
                    yield return item;
            }

        }

        /// <summary>
        /// Reports true when the base profile or any field holds the id.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id)) return true;

            foreach (var f in DocReviewFields)
                if (f.HasComponentId(id)) return true;

            return false;
        }

        /// <summary>
        /// The id is replaced in the base profile and then in every field.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);

            foreach (var f in DocReviewFields)
            {
                f.ReplaceComponentId(oldId, newId);                
            }
        }
    }
}
