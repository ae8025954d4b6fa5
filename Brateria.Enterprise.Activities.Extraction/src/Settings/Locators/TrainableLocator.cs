/*
 * Finds a template identifier for the current document, looks up a stored training template for
 * this locator and that identifier, and runs each field's format locator against the zone and
 * anchors stored for that field, leaving the outcome in each field's Results. The identifier comes
 * from the locator referenced by LocatorTemplateId or, when none is set, from an existing
 * extraction result whose field name equals FieldTemplateId. For one Execute call, each field's
 * FormatLocator has its Region, Anchors, AnchorIgnoreChars and MinConfidence overwritten, and they
 * are put back afterwards. Anything else reading that locator object in the meantime sees the
 * temporary values. The rest of the class saves and loads settings as XML, validates fields, and
 * walks, stores and renames the locators it references by id for copy and paste.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common.Training;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class TrainableLocator : BaseLocator, ITrainableLocator, ITrainable
    {
        /// <summary>
        /// Guid.Empty means no template locator, in which case Execute reads the template id from
        /// the document's extraction results.
        /// </summary>
        protected Guid locatorTemplateId;

        /// <summary>
        /// Static, so one handler serves every instance; when attached it replaces the
        /// LocatorsCollection lookup, and with several handlers attached the value of the last one
        /// invoked is returned.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        #region ILocator implementation

        public override LocatorTypes LocatorType => LocatorTypes.TrainableLocator;

        public TrainableLocator()
        {
            Fields = new List<ITrainableLocatorField>();
        }

        public Guid LocatorTemplateId
        {
            get { return locatorTemplateId; }
            // Assigning Guid.Empty is ignored, so only setting LocatorTemplate to null clears the
            // id; LoadFromXml and ReplaceComponentId both pass through here and cannot blank it.
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    locatorTemplateId = value;
                }
            }
        }

        public ILocator LocatorTemplate
        {
            // Resolved on every read with no caching, so each access in Execute and StoreItems
            // performs a new lookup.
            get
            {
                if (locatorTemplateId.Equals(Guid.Empty)) return null;

                if (GetLocator != null)
                {
                    return GetLocator(locatorTemplateId);
                }
                else
                {
                    return LocatorsCollection.GetItem(locatorTemplateId);
                }
            }
            set
            {
                if (value == null)
                {
                    locatorTemplateId = Guid.Empty;
                    return;
                }

                locatorTemplateId = value.Id;
            }
        }

        public bool TrainingActivated { get; set; }
        public List<ITrainableLocatorField> Fields { get; set; }

        /// <summary>
        /// Name of an extraction result field, compared case-insensitively, whose value is used as
        /// the template id when no template locator is set; Validate reports it when blank.
        /// </summary>
        public string FieldTemplateId { get; set; }

        /// <summary>
        /// Searches the named file with this locator's own Patterns and Region, and keeps only the
        /// first element of the tuple the reader returns.
        /// </summary>
        private List<IAlternative> PerformSearch(BaseTextReader reader, String sFileName, int alreadyFound)
        {
            var tulpe = reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, false);
            return tulpe.Item1;
        }

        /// <summary>
        /// The extraction output goes into each field's Results and the return value is null.
        /// Steps: obtain the template id, reset every field's Results, find the stored training
        /// template for this locator and id, then run each field's locator against its stored zone.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, System.Threading.CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage($"Executing trainable locator: {Name}", processId, ProgressTypes.Obsolete));
            string templateId = null;

            // get template locator value
            if (LocatorTemplate == null) // read from the document's extraction results - cannot match to a template (would create endless loop)
            {
                // Only the first document's results are searched, and a missing field aborts the
                // whole locator with an exception.
                var tplField = files.First().ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(FieldTemplateId, StringComparison.InvariantCultureIgnoreCase));
                if (tplField != null)
                {
                    templateId = tplField.Value;
                }
                else
                {
                    throw new Exception($"Template ID field '{FieldTemplateId}' does not exist in this document");
                }
            }
            else
            {
                // Runs with stopOnFirst false and keeps only the first alternative's value; a null
                // or empty result leaves templateId empty, which skips all matching below.
                var alternatives = LocatorTemplate.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);
                templateId = alternatives?.FirstOrDefault()?.Value;
            }

            // clear fields
            Fields.ForEach(p => p.Results = new List<IAlternative>());

            // match template
            if (!String.IsNullOrWhiteSpace(templateId))
            {
                // Keyed by this locator's Id and the document's template id; no match leaves every
                // field with the empty Results set just above.
                var fieldTemplateId = FieldTemplateStore.Current.FindTemplate(this.Id, templateId);

                if (fieldTemplateId.HasValue)
                {
                    foreach (var field in Fields)
                    {
                        // A field whose locator cannot be resolved aborts the run for all
                        // remaining fields too.
                        if (field.Locator == null) throw new Exception($"Field '{field.Name}' has no locator assigned");

                        FormatLocator useLocator = null;

                        // For a ComboLocator only the first combo item's locator is used; any
                        // locator that is not a FormatLocator yields null, and the field keeps
                        // empty Results.
                        if (field.Locator is ComboLocator)
                        {
                            useLocator = ((ComboLocator)field.Locator).ComboItems.First().Locator as FormatLocator;
                        }
                        else
                        {
                            useLocator = field.Locator as FormatLocator;
                        }

                        if (useLocator != null)
                        {
                            // Captured so the shared locator can be returned to its configured
                            // state after the temporary run.
                            var oldRegion = useLocator?.Region;
                            var oldAnchors = useLocator?.Anchors;
                            var oldAnchorIgnore = useLocator?.AnchorIgnoreChars;
                            var oldMinConfidence = useLocator.MinConfidence;

                            var tmpRegion = new Region();
                            var tmpAnchors = new List<LocatorAnchor>();

                            // The trained zone of this field inside the matched template; null
                            // means the field was not trained there, so it is skipped.
                            var stored = FieldTemplateStore.Current.ReadFieldZone(fieldTemplateId.Value, field.Id);

                            if (stored != null)
                            {
                                // A left anchor equal to PreventExtractionString marks the field
                                // as not to be extracted: no search runs, and the field gets a
                                // single alternative holding that marker and the template id.
                                if (stored.AnchorLeft?.Equals(ExtractionResult.PreventExtractionString) == true)
                                {
                                    // prevent extraction
                                    useLocator = null;
                                    var alt = new List<IAlternative>();
                                    alt.Add(new Alternative() { Value = ExtractionResult.PreventExtractionString, TrainingInitialTemplate = templateId });
                                    GenerateFieldAlternatives(field, alt);
                                }
                                else
                                {
                                    // Fixed-zone fields get a region from the stored box scaled by
                                    // 100 and widened by the margins on every side, e.g. Left
                                    // 0.25, Width 0.10, MarginX 2 give LocX 23 and Width 14; other
                                    // fields keep a newly constructed Region.
                                    if (field.IsFixedZone)
                                    {
                                        tmpRegion.LocX = (stored.Left * 100d) - field.MarginX;
                                        tmpRegion.LocY = (stored.Top * 100d) - field.MarginY;
                                        tmpRegion.Width = (stored.Width * 100d) + (field.MarginX * 2);
                                        tmpRegion.Height = (stored.Height * 100d) + (field.MarginY * 2);
                                        tmpRegion.SearchablePages = stored.Page.ToString();
                                    }

                                    // Each stored anchor text becomes one anchor in its direction
                                    // with a fixed weight: 25 for left and top, 15 for right and
                                    // bottom, 20 for top-left; distances are scaled by 100 like
                                    // the zone.
                                    if (!String.IsNullOrWhiteSpace(stored.AnchorLeft))
                                    {
                                        tmpAnchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.W }, SearchPattern = stored.AnchorLeft, Weight = 25, AnchorDistanceX = (stored.AnchorLeftDistance * 100d), AnchorDistanceLogic = AnchorDistanceLogic.On });
                                    }
                                    if (!String.IsNullOrWhiteSpace(stored.AnchorTop))
                                    {
                                        tmpAnchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.N }, SearchPattern = stored.AnchorTop, Weight = 25, AnchorDistanceY = (stored.AnchorTopDistance * 100d), AnchorDistanceLogic = AnchorDistanceLogic.On });
                                    }
                                    if (!String.IsNullOrWhiteSpace(stored.AnchorRight))
                                    {
                                        tmpAnchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.E }, SearchPattern = stored.AnchorRight, Weight = 15, AnchorDistanceX = (stored.AnchorRightDistance * 100d), AnchorDistanceLogic = AnchorDistanceLogic.On });
                                    }
                                    if (!String.IsNullOrWhiteSpace(stored.AnchorBottom))
                                    {
                                        tmpAnchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.S }, SearchPattern = stored.AnchorBottom, Weight = 15, AnchorDistanceY = (stored.AnchorBottomDistance * 100d), AnchorDistanceLogic = AnchorDistanceLogic.On });
                                    }
                                    if (!String.IsNullOrWhiteSpace(stored.AnchorTopLeft))
                                    {
                                        tmpAnchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.NW }, SearchPattern = stored.AnchorTopLeft, Weight = 20, AnchorDistanceX = (stored.AnchorTopLeftDistanceX * 100d), AnchorDistanceY = (stored.AnchorTopLeftDistanceY * 100d), AnchorDistanceLogic = AnchorDistanceLogic.On });
                                    }
                                }
                            }
                            else
                            {
                                useLocator = null;
                            }

                            if (useLocator != null)
                            {
                                // Replaces the locator's configured anchors entirely; fixed-zone
                                // fields run with MinConfidence 0, all others with 20.
                                useLocator.Anchors = tmpAnchors;
                                useLocator.AnchorIgnoreChars = "0123456789()._°+=-/,;* ";
                                useLocator.MinConfidence = (field.IsFixedZone ? 0 : 20);
                                useLocator.Region = tmpRegion;

                                // Passes null as targetText and false for ignorePageRestrictions
                                // whatever the caller supplied, so only the temporary region and
                                // anchors steer the search.
                                var result = useLocator.Execute(null, files, processId, progress, ct, false, fileCriteria, docProcess, false);

                                // Tags each result with the template id it came from.
                                result.ForEach(p => p.TrainingInitialTemplate = templateId);

                                GenerateFieldAlternatives(field, result);

                                // Reached only when Execute and GenerateFieldAlternatives return
                                // normally.
                                useLocator.Region = oldRegion;
                                useLocator.Anchors = oldAnchors;
                                useLocator.AnchorIgnoreChars = oldAnchorIgnore;
                                useLocator.MinConfidence = oldMinConfidence;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns the locator's alternatives into a single result for the field, using the 1-based
        /// AlternativeIndex. With MaxAlternatives 1 it takes that alternative, or an empty one when
        /// the list is too short. With 0 or more than 1 it appends the values and words of the
        /// later alternatives to the chosen one, in place.
        /// </summary>
        private void GenerateFieldAlternatives(ITrainableLocatorField field, List<IAlternative> alternatives)
        {
            field.Results.Clear();

            if (field.MaxAlternatives == 1)
            {
                if (alternatives.Count >= field.AlternativeIndex)
                {
                    field.Results.Add(alternatives[field.AlternativeIndex - 1]);
                }
                else
                {
                    // add empty alternative
                    field.Results.Add(new Alternative());
                }
            }

            // A negative MaxAlternatives matches neither branch and leaves Results empty.
            if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0)
            {
                if (alternatives.Any() && alternatives.Count >= field.AlternativeIndex)
                {
                    // Example: AlternativeIndex 1, MaxAlternatives 3, values A to E, MergeChars
                    // ';': i runs 1 to 2, giving 'A;B;C'. With MaxAlternatives 0 the bound is the
                    // full count, giving 'A;B;C;D;E'.
                    for (int i = field.AlternativeIndex; i < (field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)); i++)
                    {
                        alternatives[field.AlternativeIndex - 1].Value += field.MergeChars + alternatives[i].Value;
                        alternatives[field.AlternativeIndex - 1].Line.Words.AddRange(alternatives[i].Line.Words);
                    }

                    field.Results.Add(alternatives[field.AlternativeIndex - 1]);
                }
                else
                {
                    field.Results.Add(new Alternative());
                }
            }
        }

        #endregion

        #region IConfigXml implementation

        /// <summary>
        /// Extends the base element with this locator's settings and a Fields element holding one
        /// child per field; LoadFromXml reads the same element names.
        /// </summary>
        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            XmlElement xeMain = base.SaveToXml(xml);

            XmlElement xmlElement;

            xmlElement = xml.CreateElement("LocatorTemplateId");
            xmlElement.InnerText = LocatorTemplateId.ToString();
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("FieldTemplateId");
            xmlElement.InnerText = FieldTemplateId;
            xeMain.AppendChild(xmlElement);

            xmlElement = xml.CreateElement("TrainingActivated");
            xmlElement.InnerText = TrainingActivated.ToString();
            xeMain.AppendChild(xmlElement);

            var fieldsNode = xml.CreateElement("Fields");
            xeMain.AppendChild(fieldsNode);

            foreach (var item in Fields)
            {
                fieldsNode.AppendChild(item.SaveToXml(xml));
            }

            return xeMain;
        }

        /// <summary>
        /// The field list is cleared and rebuilt from Fields/Field nodes, each a new
        /// TrainableLocatorField whose generated Id is then overwritten by the one in the XML.
        /// </summary>
        public override ISettingsObject LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            LocatorTemplateId = SettingsLoader.LoadGuid(xnMain, "LocatorTemplateId", optional);
            FieldTemplateId = SettingsLoader.LoadString(xnMain, "FieldTemplateId", optional);
            TrainingActivated = SettingsLoader.LoadBoolean(xnMain, "TrainingActivated", optional);

            XmlNodeList nl = xnMain.SelectNodes("Fields/Field");

            Fields.Clear();

            foreach (XmlNode xn in nl)
            {
                TrainableLocatorField newItem = new TrainableLocatorField();
                Fields.Add(newItem.LoadFromXml(xn, optional));
            }

            return this;
        }

        /// <summary>
        /// Gathers every field's messages plus one for a blank FieldTemplateId; an empty list means
        /// nothing was reported.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> res = new List<ValidateResult>();

            foreach (var item in Fields)
            {
                res.AddRange(item.Validate(null));
            }

            if (string.IsNullOrWhiteSpace(FieldTemplateId))
            {
                res.Add(new ValidateResult("Template field not set"));
            }

            return res;
        }

        /// <summary>
        /// Yields base components first, then each field's stored locator; fields contribute only
        /// between their StoreItems and UnStoreItems calls.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var item in base.GetChildComponents())
            {
                yield return item;
            }

            foreach (TrainableLocatorField item in Fields)
            {
                foreach (var item2 in item.GetChildComponents())
                {
                    yield return item2;
                }
            }
        }

        /// <summary>
        /// Records the resolved template locator in StoredComponents and has it store its own
        /// items, then has each field store its locator.
        /// </summary>
        public override void StoreItems()
        {
            base.StoreItems();

            if (LocatorTemplate != null)
            {
                StoredComponents.Add(LocatorTemplate as BaseLocator);
                LocatorTemplate.StoreItems();
            }

            foreach (TrainableLocatorField item in Fields)
            {
                item.StoreItems();
            }
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();

            foreach (TrainableLocatorField item in Fields)
            {
                item.UnStoreItems();
            }
        }

        /// <summary>
        /// Passes the paste logic on to each field.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            foreach (TrainableLocatorField item in Fields)
            {
                item.UpdateFromStored(logic);
            }
        }

        /// <summary>
        /// True when the id belongs to the base object, the template locator or any field's
        /// locator.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id)) return true;

            if (LocatorTemplateId.Equals(id)) return true;

            foreach (var item in Fields)
            {
                if (item.LocatorId.Equals(id)) return true;
            }

            return false;
        }

        /// <summary>
        /// Renames oldId in the base, the template id and each field's locator id; a newId of
        /// Guid.Empty leaves these ids as they were, because both setters ignore it.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);

            if (LocatorTemplateId.Equals(oldId)) LocatorTemplateId = newId;

            foreach (var item in Fields)
            {
                if (item.LocatorId.Equals(oldId)) item.LocatorId = newId;
            }
        }

        #endregion
    }
}
