/*
 * Combines the results of several other locators into one list of candidate values. Execute first
 * narrows the input documents with a case-insensitive regex on the original file name and drops
 * files stored with a ".none" extension. It then walks the combo items in order, runs each item's
 * inner locator unless a document already lists it as executed, and picks out the one field the
 * item names. The code branches on the inner locator's concrete type because each type stores its
 * results differently. The gathered alternatives pass through FilterAlternatives and are kept in
 * StoredAlternatives, while the remaining members persist, validate, copy and re-key the items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    /// <summary>
    /// Each combo item pairs an inner locator with one of its fields and a description; several
    /// branches of Execute write that description into SearchItemName on the alternatives they
    /// produce.
    /// </summary>
    [Serializable]
    public class ComboLocator : BaseLocator
    {
        public override LocatorTypes LocatorType => LocatorTypes.ComboLocator;

        public ComboLocator()
        {
            ComboItems = new List<LocatorComboItem>();
        }

        public List<LocatorComboItem> ComboItems { get; set; }

        public override bool IsRecognitionAbbyy { get { return true; } }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> filesUnfiltered, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage("Executing combo locator: " + Name, processId, ProgressTypes.Normal));

            var alternatives = new List<IAlternative>();

            List<WorkflowDocument> files = null;
            // Only a criteria other than the match-all ".*" builds a new filtered list. With ".*"
            // the caller's list is used as is and may be null, so every branch below checks files
            // for null before using it.
            if (!fileCriteria.Equals(".*"))
            {
                files = new List<WorkflowDocument>();
                if (filesUnfiltered != null)
                {
                    var regex = new Regex(fileCriteria, RegexOptions.IgnoreCase);
                    foreach (WorkflowDocument file in filesUnfiltered)
                    {
                        // A file with a blank original name is never tested against the pattern
                        // and so is kept. For example, with criteria "\.pdf$" a file named "a.txt"
                        // is skipped, while a file with no name goes on to the extension check.
                        if (!string.IsNullOrWhiteSpace(file.OriginalFileName) && !regex.IsMatch(file.OriginalFileName))
                            continue;

                        // Files whose stored name ends in ".none" are left out even when their
                        // original name matches the criteria.
                        if (file != null && !Path.GetExtension(file.StoredFullName).Equals(".none"))
                            files.Add(file);

                    }
                }
            }
            else
                files = filesUnfiltered;

            foreach (var item in ComboItems)
            {
                if (item.Locator is DatabaseLocator dbLocator)
                {
                    // The inner locator runs only when no document lists its id among
                    // ExecutedLocators, so a locator already run for these documents is not
                    // executed again. When files is null the locator always runs.
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == dbLocator.Id)))
                        dbLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                    // The item's field name must exist among the locator's fields, or FindIndex
                    // returns -1. The same index then selects the matching entry in each result's
                    // Fields, and the line comes from that entry's first alternative, if any.
                    var fieldIndex = dbLocator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
                    dbLocator.Results.ForEach(p => alternatives.Add(new Alternative
                    {
                        Value = p.Fields[fieldIndex].Key,
                        SearchItemName = item.Description,
                        Confidence = p.Confidence,
                        Line = p.Fields[fieldIndex].Alternatives?.FirstOrDefault()?.Line
                    }));
                }
                else if (item.Locator is ZoneLocator zoneLocator)
                {
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == zoneLocator.Id)))
                    {
                        zoneLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);
                        // Every document is marked as having run this zone locator. A later item
                        // naming the same locator therefore reads its existing results without
                        // running it again.
                        files?.ForEach(p => p.ExecutedLocators.Add(zoneLocator));
                    }

                    var fieldIndex = zoneLocator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));

                    // Zone results are gathered one document at a time, from either OCR profile
                    // lines or stored per-document results.
                    alternatives.AddRange(ProcessZoneLocatorGroup(files, zoneLocator.Fields[fieldIndex], zoneLocator));                    
                }
                else if (item.Locator is TableLocator tableLocator)
                {
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == tableLocator.Id)))
                        tableLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                    var fieldIndex = tableLocator.TableLocatorFields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
                    // The description is written onto the table field's own result objects, and
                    // those same objects are added, not copies.
                    tableLocator.TableLocatorFields[fieldIndex].Results.ForEach(p => p.SearchItemName = item.Description);
                        alternatives.AddRange(tableLocator.TableLocatorFields[fieldIndex].Results);
                }
                else if (item.Locator is MailHeaderLocator mailHeaderLocator)
                {
                    // The field position is looked up before execution because the switch below
                    // maps positions, not names, to result properties.
                    var fieldIndex = mailHeaderLocator.Fields.FindIndex(p => p.Name.Equals(item.LocatorField.Name));
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == mailHeaderLocator.Id)))
                        mailHeaderLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                    foreach (IMailHeaderLocatorResult result in mailHeaderLocator.Results)
                    {
                        // Position 0 maps to the mail address and positions 1 to 5 map to name
                        // parts one to five. Null parts are skipped, and any other position,
                        // including -1 for a name that is not found, throws.
                        switch (fieldIndex)
                        {
                            case 0:
                                if (result.MailAddress != null)
                                    alternatives.Add(result.MailAddress);
                                break;
                            case 1:
                                if (result.NamePart1 != null)
                                    alternatives.Add(result.NamePart1);
                                break;
                            case 2:
                                if (result.NamePart2 != null)
                                    alternatives.Add(result.NamePart2);
                                break;
                            case 3:
                                if (result.NamePart3 != null)
                                    alternatives.Add(result.NamePart3);
                                break;
                            case 4:
                                if (result.NamePart4 != null)
                                    alternatives.Add(result.NamePart4);
                                break;
                            case 5:
                                if (result.NamePart5 != null)
                                    alternatives.Add(result.NamePart5);
                                break;
                            default:
                                throw new Exception("Unhandled MailHeaderLocator field index: " + fieldIndex);
                        }
                    }
                }
                else if (item.Locator is TrainableLocator trainableLocator)
                {
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == trainableLocator.Id)))
                        trainableLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                    var fieldIndex = trainableLocator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
                    trainableLocator.Fields[fieldIndex].Results.ForEach(p => p.SearchItemName = item.Description);

                    alternatives.AddRange(trainableLocator.Fields[fieldIndex].Results);
                }
                else if (item.Locator is InvoiceLocator invoiceLocator)
                {
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == invoiceLocator.Id)))
                        invoiceLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                    var fieldIndex = invoiceLocator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
                    invoiceLocator.Fields[fieldIndex].Results.ForEach(p => p.SearchItemName = item.Description);

                    alternatives.AddRange(invoiceLocator.Fields[fieldIndex].Results);
                }
                else if (item.Locator is FunctionFileLocator funcLocator)
                {
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == funcLocator.Id)))
                        funcLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                    foreach (IFunctionFileLocatorResult result in funcLocator.Results)
                    {
                        string value;

                        // The function file value is chosen by the field's name rather than its
                        // position, and only these four names are accepted.
                        switch (item.LocatorField.Name)
                        {
                            case "Type":
                                value = result.Type;
                                break;
                            case "SubType":
                                value = result.SubType;
                                break;
                            case "ConditionString":
                                value = result.ConditionString;
                                break;
                            case "ActionSet":
                                value = result.ActionSet;
                                break;
                            default:
                                throw new Exception("Unhandled locator field name: " + item.LocatorField.Name);
                        }

                        alternatives.Add(new Alternative() { Value = value, SearchItemName = item.Description });
                    }
                }
                else if (item.Locator is ClassLocator classLocator)
                {
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == classLocator.Id)))
                        classLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                    foreach (IClassLocatorResult result in classLocator.Results)
                    {
                        string value;

                        // For a class locator, the field named SubType yields the result's
                        // confidence converted to text.
                        switch (item.LocatorField.Name)
                        {
                            case "Type":
                                value = result.Type;
                                break;
                            case "SubType":
                                value = result.Confidence.ToString();
                                break;
                            default:
                                throw new Exception("Unhandled locator field name: " + item.LocatorField.Name);
                        }

                        alternatives.Add(new Alternative() { Value = value, SearchItemName = item.Description });
                    }
                }
                else if (item.Locator is NlpLocator nlpLocator)
                {
                    if (files == null || !files.Any(f => f.ExecutedLocators.Any(p => p.Id == nlpLocator.Id)))
                        nlpLocator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                    // Field names match here without regard to case, and a missing field throws
                    // with its name. These results are added without setting SearchItemName.
                    var field = nlpLocator.Fields.FirstOrDefault(p => p.Name.Equals(item.LocatorField.Name, StringComparison.OrdinalIgnoreCase))
                                ?? throw new Exception("Unhandled locator field name: " + item.LocatorField.Name);

                    alternatives.AddRange(field.Results);
                }
                else
                {
                    // Any other locator type is always executed, regardless of ExecutedLocators,
                    // and its returned alternatives are tagged with the item description.
                    var locatorAlternatives = item.Locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);
                    locatorAlternatives.ForEach(p => p.SearchItemName = item.Description);

                    if (locatorAlternatives != null)
                        alternatives.AddRange(locatorAlternatives);
                }
            }


            // The filtered list is both returned and stored, so StoredAlternatives holds the same
            // list instance the caller receives.
            var filteredAlternatives = FilterAlternatives(alternatives, progress, processId, ct, docProcess);
            StoredAlternatives = filteredAlternatives;

           return filteredAlternatives;
        }

        private List<IAlternative> ProcessZoneLocatorGroup(List<WorkflowDocument> docs, ILocatorField locatorField, ZoneLocator locator)
        {
           var alternatives = new List<IAlternative>();

            // A null document list counts as zero documents, so the method returns an empty list.
            for (var i = 0; i < (docs?.Count ?? 0); i++)
            {
                // A group field holds one result list per document, and index i must line up with
                // docs[i].
                if (locatorField is ZoneLocatorGroupField)
                {
                    alternatives.AddRange(((IZoneLocatorItem)locatorField).Results[i]);
                    continue;
                }

                // process zone locator def:
                var profile = docs[i].Media[0].OcrResults.FirstOrDefault(q => q.ProfileId == locator.Id);
                // The profile is found on the document's first media by matching the zone
                // locator's id. The value then comes from the first line whose first word's Type
                // equals the field name, and if no line matches, the value is null and the final
                // filter drops it.
                if (profile != null)
                {
                    var cell = profile.Lines.FirstOrDefault(p => p.Words[0].Type.Equals(locatorField.Name));

                    alternatives.Add(new Alternative
                    {
                        Value = cell?.Text,
                        Line = cell
                    });
                }
                else
                {
                    // Without a matching OCR profile, the field's stored results for this document
                    // index are used instead.
                    alternatives.AddRange((locatorField as IZoneLocatorItem).Results[i]);
                }                
            }

            // Alternatives with a null, empty or whitespace value are removed from both the group
            // and the profile paths.
            return alternatives.Where(p => !string.IsNullOrWhiteSpace(p.Value)).ToList();
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xeMain = base.SaveToXml(xml);

            // The items are written as children of a single ComboItems element under the base
            // element, which is the layout LoadFromXml reads back.
            var locatorItems = xml.CreateElement("ComboItems");
            xeMain.AppendChild(locatorItems);

            foreach (var item in ComboItems)
                locatorItems.AppendChild(item.SaveToXml(xml));

            return xeMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // The items are read from ComboItems/LocatorComboItem under the given node, matching
            // the layout SaveToXml writes.
            var xnItems = xnMain.SelectNodes("ComboItems/LocatorComboItem");

            // The list is cleared first so that loading replaces any existing items instead of
            // appending to them.
            ComboItems.Clear();
            foreach (XmlNode xnItem in xnItems)
            {
                var item = new LocatorComboItem();
                ComboItems.Add(item.LoadFromXml(xnItem, optional));
            }

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var results = base.Validate();

            foreach (var item in ComboItems)
                results.AddRange(item.Validate());

            // The rule counts items whose locator implements ITrainable. Zero or one is allowed,
            // and two or more add a single validation error.
            if (ComboItems.Count(p => p.Locator is ITrainable) > 1)
                results.Add(new ValidateResult("A combolocator can only contain 1 invoice or trainable locator"));

            return results;
        }

        /// <summary>
        /// The child components of all items are yielded lazily, in item order.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var locatorComboItem in ComboItems)
            {
                foreach (var copyPaste in locatorComboItem.GetChildComponents())
                {
                    yield return copyPaste;
                }
            }
        }

        /// <summary>
        /// These three calls forward the store, unstore and paste-update steps to every item in
        /// list order.
        /// </summary>
        public override void StoreItems() => ComboItems.ForEach(p => p.StoreItems());
        public override void UnStoreItems() => ComboItems.ForEach(p => p.UnStoreItems());
        public override void UpdateFromStored(RulePasteLogic logic) => ComboItems.ForEach(p => p.UpdateFromStored(logic));
        /// <summary>
        /// Returns true when the id belongs to the base settings or equals any item's LocatorId,
        /// and stops at the first match.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id))
                return true;

            foreach (var locatorComboItem in ComboItems)
            {
                if (locatorComboItem.LocatorId.Equals(id))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Every item pointing at oldId is repointed to newId, after the base class has replaced
        /// its own references.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);

            foreach (var locatorComboItem in ComboItems)
            {
                if (locatorComboItem.LocatorId.Equals(oldId))
                    locatorComboItem.LocatorId = newId;
            }
        }
    }
}
