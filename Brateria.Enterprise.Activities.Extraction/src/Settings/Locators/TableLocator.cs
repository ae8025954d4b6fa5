/*
 * Finds a table in a document by running a table-start locator, a table-end locator below it, and
 * a line-item-start locator between them. It then runs one locator per column inside each row's
 * band and collects one result per row into each column's Results list. TableLocator refers to its
 * three helper locators by Guid, and TableLocatorField refers to its column locator the same way.
 * Each lookup goes through a static GetLocator handler when one is subscribed, and through
 * LocatorsCollection otherwise. Execute leaves the rows in the fields' Results lists, not in its
 * return value. Both classes also write and read their ids as XML, and take part in copy-paste by
 * storing, listing and remapping the ids of the locators they reference.
 */
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    /// <summary>
    /// A locator whose output is a table: three helper locators mark the table's top, its bottom
    /// and the first line of each row, and TableLocatorFields define the columns.
    /// </summary>
    [Serializable]
    public class TableLocator : BaseLocator, ITableLocator
    {
        #region Properties
        /// <summary>
        /// Helper locators are kept as ids, not objects; Guid.Empty means no locator is set and
        /// makes the matching object property return null.
        /// </summary>
        protected Guid locatorTableStartId;

        protected Guid locatorTableEndId;

        protected Guid locatorLineItemStartId;

        public override LocatorTypes LocatorType
        {
            get
            {
                return LocatorTypes.TableLocator;
            }
        }

        /// <summary>
        /// Shared by every TableLocator instance; when subscribed it replaces LocatorsCollection
        /// for resolving all three helper ids. If several handlers are subscribed, the delegate
        /// call returns the last handler's result.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        #endregion

        #region Constructor

        public TableLocator()
        {
            TableLocatorFields = new List<ITableLocatorField>();
        }

        #endregion

        #region ITableLocator

        /// <summary>
        /// The setter ignores Guid.Empty, so an id can only be cleared by assigning null to the
        /// object property; the other two id properties and TableLocatorField.LocatorId follow the
        /// same rule.
        /// </summary>
        public Guid LocatorTableStartId
        {
            get { return locatorTableStartId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    locatorTableStartId = value;
                }
            }
        }

        /// <summary>
        /// Looked up again from the stored id on every read; this object keeps no instance of its
        /// own.
        /// </summary>
        public ILocator LocatorTableStart
        {
            get
            {
                if (locatorTableStartId.Equals(Guid.Empty))
                {
                    return null;
                }
                else
                {
                    if (GetLocator != null)
                    {
                        return GetLocator(locatorTableStartId);
                    }
                    else
                    {
                        return LocatorsCollection.GetItem(locatorTableStartId);
                    }
                }
            }
            set
            {
                if (value == null)
                {
                    locatorTableStartId = Guid.Empty;
                }
                else
                {
                    locatorTableStartId = value.Id;
                }
            }

        }

        public Guid LocatorTableEndId
        {
            get { return locatorTableEndId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    locatorTableEndId = value;
                }
            }
        }

        public ILocator LocatorTableEnd
        {
            get
            {
                if (locatorTableEndId.Equals(Guid.Empty))
                {
                    return null;
                }
                else
                {
                    if (GetLocator != null)
                    {
                        return GetLocator(LocatorTableEndId);
                    }
                    else
                    {
                        return LocatorsCollection.GetItem(locatorTableEndId);
                    }
                }
            }
            set
            {
                if (value == null)
                {
                    locatorTableEndId = Guid.Empty;
                }
                else
                {
                    locatorTableEndId = value.Id;
                }
            }
        }

        public Guid LocatorLineItemStartId
        {
            get { return locatorLineItemStartId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    locatorLineItemStartId = value;
                }
            }
        }

        public ILocator LocatorLineItemStart
        {
            get
            {
                if (locatorLineItemStartId.Equals(Guid.Empty))
                {
                    return null;
                }
                else
                {
                    if (GetLocator != null)
                    {
                        return GetLocator(locatorLineItemStartId);
                    }
                    else
                    {
                        return LocatorsCollection.GetItem(locatorLineItemStartId);
                    }
                }
            }
            set
            {
                if (value == null)
                {
                    locatorLineItemStartId = Guid.Empty;
                }
                else
                {
                    locatorLineItemStartId = value.Id;
                }
            }
        }

        /// <summary>
        /// Column definitions; Execute clears their Results and refills them with one entry per row
        /// for every field whose MaxAlternatives is not negative.
        /// </summary>
        public List<ITableLocatorField> TableLocatorFields { get; set; }

        /// <summary>
        /// Runs this locator's own regex patterns through the reader within Region and returns only
        /// the alternatives part of the result tuple.
        /// </summary>
        private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
        {
            return reader.SearchRegex(sFileName, this.Patterns, Region, IgnoreEmptyAlternatives, false).Item1;
        }

        /// <summary>
        /// For each file, finds the table bounds, then the row starts, then each column's matches
        /// per row. Every path returns null; callers read the table from each field's Results.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage("Executing table locator: " + Name, processId, ProgressTypes.Normal));

            // Results are cleared once per run, not per file, so rows from all files accumulate in
            // the same list for each field.
            foreach (ITableLocatorField f in TableLocatorFields)
            {
                f.Results.Clear();
            }

            // Each file is searched alone by wrapping it in a one-item list for the sub-locators.
            foreach (var file in files)
            {
                var flist = new List<WorkflowDocument>() { file };

                // Only the first table-start match is used. If a file has none, the whole run
                // returns null, and rows already collected from earlier files stay in the fields'
                // Results.
                IAlternative altTableStart = LocatorTableStart.Execute(targetText, flist, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess).FirstOrDefault();
                if (altTableStart == null)
                {
                    return null;
                }

                // The end must lie strictly below the start line on the same page, or anywhere on
                // a later page; the first such match closes the table.
                IAlternative altTableEnd = LocatorTableEnd.Execute(targetText, flist, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess).FirstOrDefault(p =>
                 (p.PageIndex == altTableStart.PageIndex && p.Line.Top > altTableStart.Line.Bottom) ||
                 (p.PageIndex > altTableStart.PageIndex)
                );

                if (altTableEnd == null)
                {
                    return null;
                }

                List<IAlternative> lineItemStarts = new List<IAlternative>();
                // Searches for row starts page by page, limiting the line-item locator to the part
                // of each page that lies inside the table.
                for (int page = altTableStart.PageIndex; page <= altTableEnd.PageIndex; page++)
                {

                    // The helper's own Region is saved here and restored after the search, so the
                    // temporary band does not stay in its settings.
                    Region r = LocatorLineItemStart.Region;

                    // SearchablePages is one-based, hence page + 1; a fresh region is built for
                    // every page.
                    LocatorLineItemStart.Region = new Region() { SearchablePages = (page + 1).ToString() };
                    if (page == altTableStart.PageIndex)
                    {
                        // Line coordinates are scaled by 100 and truncated: a start line with Top
                        // 0.25 gives LocY 25 and Height 75, which covers the rest of the page.
                        LocatorLineItemStart.Region.LocY = (int)(altTableStart.Line.Top * 100);
                        LocatorLineItemStart.Region.Height = 100 - LocatorLineItemStart.Region.LocY;
                    }
                    if (page == altTableEnd.PageIndex)
                    {
                        // On the end page the band stops one unit past the end line's bottom: with
                        // LocY 25 and Bottom 0.6 the height is 60 + 1 - 25 = 36. When start and
                        // end share a page, both adjustments apply in turn.
                        LocatorLineItemStart.Region.Height = (int)(altTableEnd.Line.Bottom * 100) + 1 - LocatorLineItemStart.Region.LocY;

                    }

                    // Passes false for ignorePageRestrictions whatever the caller gave.
                    lineItemStarts.AddRange(LocatorLineItemStart.Execute(targetText, flist, processId, progress, ct, false, fileCriteria, docProcess));
                    LocatorLineItemStart.Region = r;
                }


                // Each row-start match opens a row that runs to the next match in lineItemStarts,
                // or to the table end for the last row; rows follow the order in which the page
                // searches returned them.
                for (int x = 0; x < lineItemStarts.Count; x++)
                {
                    IAlternative start = lineItemStarts[x];

                    // A row band includes the line of its end, so each band also covers the
                    // following row's start line.
                    IAlternative end = (x < (lineItemStarts.Count - 1) ? lineItemStarts[x + 1] : altTableEnd);

                    foreach (ITableLocatorField f in TableLocatorFields)
                    {
                        List<IAlternative> alt = new List<IAlternative>();
                        // Builds per-page bands for the row with the same arithmetic as the
                        // row-start search, from the row start's Top to the row end's Bottom.
                        for (int page = start.PageIndex; page <= end.PageIndex; page++)
                        {
                            Region r = new Region() { SearchablePages = (page + 1).ToString() };

                            if (page == start.PageIndex)
                            {
                                r.LocY = (int)(start.Line.Top * 100);
                                r.Height = 100 - r.LocY;
                            }
                            if (page == end.PageIndex)
                            {
                                r.Height = (int)(end.Line.Bottom * 100) + 1 - r.LocY;

                            }

                            // The column locator's region is saved and restored around the search.
                            // AnchorsInZone is on only for this call. Column locators must be
                            // FormatLocator instances, since otherwise the as-cast gives null and
                            // setting AnchorsInZone throws.
                            Region oldr = f.Locator.Region;

                            (f.Locator as FormatLocator).AnchorsInZone = true;

                            f.Locator.Region = r;

                            // Passes null targetText and false ignorePageRestrictions whatever the
                            // caller gave.
                            alt.AddRange(f.Locator.Execute(null, flist, processId, progress, ct, false, fileCriteria, docProcess));
                            f.Locator.Region = oldr;
                            (f.Locator as FormatLocator).AnchorsInZone = false;
                        }

                        // Matches from all pages of the row are pooled before being reduced to one
                        // result for this field.
                        GenerateFieldAlternatives(f, alt);

                    }



                }

            }


            return null;
        }

        private void GenerateFieldAlternatives(ITableLocatorField field, List<IAlternative> alternatives)
        {
            // AlternativeIndex is one-based. With one allowed alternative, the indexed match is
            // taken; if there are too few matches, an empty Alternative is added so the field
            // still gets one entry for this row and rows stay aligned across fields.
            if (field.MaxAlternatives == 1)
            {
                if (alternatives.Count >= field.AlternativeIndex)
                {
                    field.Results.Add(alternatives[field.AlternativeIndex - 1]);
                }
                else
                    field.Results.Add(new Alternative());
            }

            // A negative MaxAlternatives matches neither branch and adds nothing for the row.
            if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0) //max zero is limitless
            {
                if (alternatives.Count >= field.AlternativeIndex)
                {
                    int next = field.AlternativeIndex;
                    // The loop bound counts from the first match, not from AlternativeIndex. With
                    // AlternativeIndex 2, MaxAlternatives 3 and five matches, next takes only 2,
                    // merging the second and third matches. With AlternativeIndex 1,
                    // MaxAlternatives 0 and matches a, b, c, the result is a;b;c.
                    while (next < ((field.MaxAlternatives == 0) ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)))
                    {
                        // Merging changes the alternative at AlternativeIndex - 1 in place,
                        // appending values and words to it.
                        alternatives[field.AlternativeIndex - 1].Value += field.MergeChars + alternatives[next].Value;
                        alternatives[field.AlternativeIndex - 1].Line.Words.AddRange(alternatives[next].Line.Words);
                        next++;
                    }

                    field.Results.Add(alternatives[field.AlternativeIndex - 1]);
                }
                else
                    field.Results.Add(new Alternative());
                return;
            }

        }

        #endregion

        #region Serialization

        /// <summary>
        /// Extends the base element with the three helper ids and a Fields element holding one
        /// Field child per column in list order; LoadFromXml reads the same element names.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = base.SaveToXml(xml);

            XmlElement xnChild = xml.CreateElement("LocatorTableStartId");
            xnChild.InnerText = LocatorTableStartId.ToString();
            xe.AppendChild(xnChild);

            xnChild = xml.CreateElement("LocatorTableEndId");
            xnChild.InnerText = LocatorTableEndId.ToString();
            xe.AppendChild(xnChild);

            xnChild = xml.CreateElement("LocatorLineItemStartId");
            xnChild.InnerText = LocatorLineItemStartId.ToString();
            xe.AppendChild(xnChild);


            XmlNode xfields = xml.CreateElement("Fields");
            xe.AppendChild(xfields);

            foreach (ITableLocatorField f in TableLocatorFields)
            {
                xfields.AppendChild(f.SaveToXml(xml));
            }

            return xe;
        }

        /// <summary>
        /// Ids go through the property setters, so an empty Guid read from XML leaves the current
        /// id unchanged. Fields are cleared and rebuilt from the Fields/Field nodes.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            LocatorTableStartId = SettingsLoader.LoadGuid(xnMain, "LocatorTableStartId", optional);
            LocatorTableEndId = SettingsLoader.LoadGuid(xnMain, "LocatorTableEndId", optional);
            LocatorLineItemStartId = SettingsLoader.LoadGuid(xnMain, "LocatorLineItemStartId", optional);

            XmlNodeList xnl;

            xnl = xnMain.SelectNodes("Fields/Field");
            this.TableLocatorFields.Clear();
            foreach( XmlNode xn in xnl)
            {
                // The new field's random Id is overwritten by the one LoadFromXml reads.
                TableLocatorField f = new TableLocatorField();
                TableLocatorFields.Add(f.LoadFromXml(xn,optional));
            }

            return this;
        }

        /// <summary>
        /// Appends each field's results to the base list; fields are validated with no parent ids.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> ret = base.Validate();

            foreach(ITableLocatorField f in this.TableLocatorFields)
            {
                ret.AddRange(((IValidate)f).Validate(null));
            }

            return ret;
         }

        #endregion
    
        #region Copy-Paste


        /// <summary>
        /// Field children appear only after StoreItems has set each field's StoredLocator.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var x in base.GetChildComponents())
            {
                yield return x;
            }

            // The loop casts each entry to TableLocatorField, so any other ITableLocatorField
            // implementation in the list throws here; the later copy-paste loops do the same.
            foreach (TableLocatorField r in TableLocatorFields)
            {
                foreach (var x in r.GetChildComponents())
                {
                    yield return x;
                }

            }
        }

        /// <summary>
        /// Adds each resolvable helper locator to StoredComponents and lets it store its own items,
        /// so a copy carries the table's helper locators; the as-cast adds null for a locator that
        /// is not a BaseLocator.
        /// </summary>
        public override void StoreItems()
        {
            base.StoreItems();

            if (LocatorTableStart != null)
            {
                StoredComponents.Add(LocatorTableStart as BaseLocator);
                LocatorTableStart.StoreItems();
            }
            if (LocatorTableEnd != null)
            {
                StoredComponents.Add(LocatorTableEnd as BaseLocator);
                LocatorTableEnd.StoreItems();
            }

            if (LocatorLineItemStart != null)
            {
                StoredComponents.Add(LocatorLineItemStart as BaseLocator);
                LocatorLineItemStart.StoreItems();
            }

            foreach (TableLocatorField r in TableLocatorFields)
            {
                r.StoreItems();
            }
        }

        /// <summary>
        /// Releases each field's stored locator after the base call.
        /// </summary>
        public override void UnStoreItems()
        {
            base.UnStoreItems();

            foreach (TableLocatorField r in TableLocatorFields)
            {
                r.UnStoreItems();
            }
        }

        /// <summary>
        /// TableLocatorField.UpdateFromStored has an empty body, so only the base call changes
        /// anything here.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);

            foreach (TableLocatorField r in TableLocatorFields)
            {
                r.UpdateFromStored(logic);
            }        
        }

        /// <summary>
        /// True when the id belongs to the base, to any of the three helper locators, or to any
        /// column locator.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id))
                return true;

            if (LocatorTableStartId.Equals(id)) return true;

            if (LocatorTableEndId.Equals(id)) return true;

            if (LocatorLineItemStartId.Equals(id)) return true;

            foreach (var r in TableLocatorFields)
            {
                if (r.LocatorId.Equals(id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Replacing with Guid.Empty leaves matching ids unchanged, because the id setters ignore
        /// empty values.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);

            if (LocatorTableStartId.Equals(oldId))
            {
                LocatorTableStartId = newId;
            }

            if (LocatorTableEndId.Equals(oldId))
            {
                LocatorTableEndId = newId;
            }

            if (LocatorLineItemStartId.Equals(oldId))
            {
                LocatorLineItemStartId = newId;
            }

            foreach (var r in TableLocatorFields)
            {
                if (r.LocatorId.Equals(oldId))
                {
                    r.LocatorId = newId;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// One table column: which locator finds it, which match to take (AlternativeIndex), how many
    /// matches to merge (MaxAlternatives, with 0 meaning no limit) and the separator used. Results
    /// holds one entry per row after a TableLocator run.
    /// </summary>
    [Serializable]
    public class TableLocatorField : ITableLocatorField, ILocatorField, IValidate, IItemsCopyPaste
    {
        #region Properties

        private Guid _locatorId;

        /// <summary>
        /// Separate from TableLocator.GetLocator: each class has its own static event, so both must
        /// be subscribed to redirect every lookup.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        #endregion

        #region Constructor

        /// <summary>
        /// By default only the first match is taken, and ';' is the separator if merging is enabled
        /// later.
        /// </summary>
        public TableLocatorField()
        {

            MaxAlternatives = 1;

            AlternativeIndex = 1;
            MergeChars = ";";
            Id = Guid.NewGuid();
            Results = new List<IAlternative>();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public int MaxAlternatives { get; set; }
        public int AlternativeIndex { get; set; }
        public string DefaultValue { get; set; }
        public string MergeChars { get; set; }
        /// <summary>
        /// Holds run output only and is not written to XML.
        /// </summary>
        public List<IAlternative> Results { get; set; }


        public Guid LocatorId
        {
            get
            {
                return _locatorId;
            }
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    _locatorId = value;
                }
            }
        }

        public ILocator Locator
        {
            get
            {
                if (_locatorId.Equals(Guid.Empty))
                {
                    return null;
                }
                else
                {
                    if (GetLocator != null)
                    {
                        return GetLocator(_locatorId);
                    }
                    else
                    {
                        return LocatorsCollection.GetItem(_locatorId);
                    }
                }
            }
            set
            {
                if (value == null)
                {
                    _locatorId = Guid.Empty;
                }
                else
                {
                    _locatorId = value.Id;
                }
            }
        }

        /// <summary>
        /// Writes settings only: Results are not saved, and the locator is kept only as its
        /// LocatorId.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement("Field");

            XmlElement xnChild = xml.CreateElement("Id");
            xnChild.InnerText = Id.ToString();
            xnMain.AppendChild(xnChild);

            xnChild = xml.CreateElement("Name");
            xnChild.InnerText = Name;
            xnMain.AppendChild(xnChild);

            xnChild = xml.CreateElement("DefaultValue");
            xnChild.InnerText = DefaultValue;
            xnMain.AppendChild(xnChild);

            xnChild = xml.CreateElement("MaxAlternatives");
            xnChild.InnerText = MaxAlternatives.ToString();
            xnMain.AppendChild(xnChild);

            xnChild = xml.CreateElement("AlternativeIndex");
            xnChild.InnerText = AlternativeIndex.ToString();
            xnMain.AppendChild(xnChild);

            xnChild = xml.CreateElement("LocatorId");
            xnChild.InnerText = LocatorId.ToString();
            xnMain.AppendChild(xnChild);

            xnChild = xml.CreateElement("MergeChars");
            xnChild.InnerText = MergeChars;
            xnMain.AppendChild(xnChild);

            return xnMain;
        }

        /// <summary>
        /// Returns itself so the caller can add it straight to a list; LocatorId keeps its current
        /// value if the XML holds an empty Guid.
        /// </summary>
        public virtual ITableLocatorField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
            MaxAlternatives = SettingsLoader.LoadInteger(xnMain, "MaxAlternatives", optional);
            AlternativeIndex = SettingsLoader.LoadInteger(xnMain, "AlternativeIndex", optional);
            MergeChars = SettingsLoader.LoadString(xnMain, "MergeChars", optional);

            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);

            return this;
        }
        #endregion

        #region Copy-Paste

        /// <summary>
        /// Set by StoreItems and cleared by UnStoreItems; GetChildComponents yields it to the
        /// copy-paste logic.
        /// </summary>
        internal BaseLocator StoredLocator { get; set; }

        public void StoreItems()
        {
            if (Locator != null)
            {
                StoredLocator = Locator as BaseLocator;
                StoredLocator.StoreItems();
            }
        }

        public void UnStoreItems()
        {
            if (StoredLocator != null)
            {
                StoredLocator.UnStoreItems();
            }

            StoredLocator = null;
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {


        }

        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredLocator != null)
            {
                yield return StoredLocator;
            }
        }

        public bool HasComponentId(Guid id)
        {
            return (LocatorId == id);
        }

        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if(LocatorId == oldId)
            {
                LocatorId = newId;
            }
        }
        #endregion
        #region Validation

        /// <summary>
        /// Returns a new empty list on every call, so fields add no results to
        /// TableLocator.Validate.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> ret = new List<ValidateResult>();




            return ret;
        }
        #endregion
    }
}
