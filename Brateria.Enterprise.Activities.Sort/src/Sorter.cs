/*
 * Reorders documents in a document process according to the keys in a SortSettings profile.
 * Execute chooses which sibling lists to reorder, either per direct parent or at a fixed parent
 * level after flattening, and passes each list to ExecuteSort. ExecuteSort builds a DataTable of
 * string sort values obtained from GetSortValue and orders it through a DataView. It then rebuilds
 * the list with the remaining documents placed before or after and reassigns their parent.
 * Failures while reading or formatting a value surface as exceptions rather than a false return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brateria.Enterprise.Common;
using System.Data;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Activities.Sort.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using System.Threading;
using Brateria.Enterprise.Common.Structures;
using System.IO;

namespace Brateria.Enterprise.Activities.Sort
{
    public class Sorter : Brateria.Enterprise.Common.Interfaces.IActivity, IDisposable
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public Sorter(System.IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings,IFieldPopulator pop)
        {
            // The profile must be a SortSettings; any other type leaves settings null.
            var settings = baseSettings as SortSettings;
            // Union removes duplicates, so a document present in both the export and error lists
            // appears once.
            var allDocs = docProcess.AllExportDocumentsAll.Union(docProcess.AllExportDocumentsError).ToList();
            //if sorting in direct parent
            if (settings.SortInDirectParent)
            {
                //build list of parents to sort for
                var parents = new List<WorkflowDocument>();
                // Parents are taken from the current export documents; a null parent stands for
                // the root and is kept as its own entry.
                var docsAll = docProcess.CurrentExportDocumentsAll;
                foreach (var doc in docsAll)
                {
                    if(!parents.Contains(doc.Parent))
                    {
                        parents.Add(doc.Parent);
                    }
                }

                // Sort candidates are documents at any level whose type matches one of the
                // currently assigned document types; everything else in a sibling list counts as
                // unsorted.
                var listAssignedAll = docProcess.AllDocumentsAllLevels.Where(p => (docProcess.CurrentAssignedDocumentTypes.Any(q => p.DocumentTypes.Any(x => x.Id.Equals(q.Id))))).ToList();

                //sort for each parent
                parents.Where(p => p != null).ToList().ForEach((p) =>
                {
                    // Each parent's children are replaced with its sorted candidates plus its
                    // remaining children in their original order.
                    p.Children = ExecuteSort(p, settings, listAssignedAll.Where(q => (q.Parent == p)).ToList(), p.Children);
                });
                //process any root level
                if (parents.Any(p => p == null))
                {
                    // Root-level documents live in Attachments, which is reordered the same way
                    // with a null parent.
                    docProcess.Attachments = ExecuteSort(null, settings, listAssignedAll.Where(q => (q.Parent == null)).ToList(),docProcess.Attachments);
                }
            }
            //else just treat as one entity 
            else
            {
                //Sanity check, throw if trying to sort for subdocuments that dont exist
                int maxAvailableLevel = allDocs.Min(p => p.Level);
                // The smallest document level bounds the depth: with a minimum level of 2, a
                // ParentLevel of 2 throws and reports 1 as the deepest allowed.
                if (maxAvailableLevel <= settings.ParentLevel)
                {
                    throw new Exception($"Parent sort level ({settings.ParentLevel}) is invalid for this batch. Max allowed parent depth is {maxAvailableLevel - 1}");
                }

                //Normalize the document structure to be of correct depth specified by user
                docProcess.FlattenDocumentStructure(settings.ParentLevel);

                //Special case - the user is reordering the root, so do that easily
                if (settings.ParentLevel == 0)
                {
                    // At level 0 the full list is every export and error document, so all of them
                    // end up in Attachments with a null parent, arranged around the sorted current
                    // export documents.
                    docProcess.Attachments = ExecuteSort(null, settings, docProcess.CurrentExportDocumentsAll, allDocs);
                }
                else
                {
                    //Now select out all the documents at the specified parent level
                    List<WorkflowDocument> parentDocs = docProcess.GetAllDocumentsAtLvl(settings.ParentLevel);
                    // Only current export documents are candidates here; the assigned-type filter
                    // of the direct-parent path does not apply.
                    var listAssigned = docProcess.CurrentExportDocumentsAll;

                    //Apply the sorting logic to their child attachments
                    parentDocs.ForEach(p => p.Children = ExecuteSort(p, settings, listAssigned.Where(q => q.Parent == p).ToList(), p.Children));
                }
            }
            return true;
            
        }

        private List<WorkflowDocument> ExecuteSort(WorkflowDocument parent, SortSettings settings, List<WorkflowDocument> documentsAssigned, List<WorkflowDocument> documentsAll)
        {
            List<WorkflowDocument> listSorted = new List<WorkflowDocument>();
            var table = new DataTable("OrderTable");
            // Columns added by name alone are string columns, so keys compare as text: "10" sorts
            // before "9" unless a formatter pads the value.
            table.Columns.Add("Index");
            for (int i = 0; i < settings.Fields.Count; i++)
            {
                table.Columns.Add("Field" + i.ToString());
            }
            // The Index column holds each candidate's list position so a sorted row can be mapped
            // back to its document.
            for (int i = 0; i < documentsAssigned.Count; i++)
            {
                var newRow = table.NewRow();
                table.Rows.Add(newRow);
                newRow[0] = i;

                for (int j = 1; j <= settings.Fields.Count; j++)
                {
                    newRow[j] = GetSortValue(settings.Fields[j - 1], documentsAssigned[i]);
                }
            }
            var view = new DataView(table);
            var sb = new StringBuilder();
            for (int i = 0; i < settings.Fields.Count; i++)
            {
                // Builds an expression such as "Field0 Asc, Field1 Desc"; with no keys it stays
                // empty and the view keeps insertion order.
                sb.Append((sb.Length > 0 ? ", " : "") + "Field" + i.ToString() + " " + settings.Fields[i].SortDirection.ToString());
            }
            view.Sort = (sb.ToString());
            foreach (DataRowView item in view)
            {
                // The index is stored as text, so it is parsed back to an int to fetch the
                // original document.
                listSorted.Add(documentsAssigned[int.Parse(item[0].ToString())]);
            }

            var listUnsorted = new List<WorkflowDocument>();
            // Documents in documentsAll that were not sorted keep their relative order; the
            // Contains check makes this quadratic in list length.
            foreach (var item in documentsAll)
            {
                if (!listSorted.Contains(item))
                {
                    listUnsorted.Add(item);
                }
            }

            switch (settings.UnsortedLocation)
            {
                case UnsortedLocations.After:
                    listSorted.AddRange(listUnsorted);
                    break;
                case UnsortedLocations.Before:
                    listSorted.InsertRange(0, listUnsorted);
                    break;
                default:
                    throw new Exception("Unhandled unsorted location: " + settings.UnsortedLocation.ToString());
            }
           
            //Set parent
            listSorted.ForEach(p => p.Parent = parent);

            // Every returned document, including the unsorted ones taken from documentsAll, now
            // has parent as its Parent.
            return listSorted;
        }

        private string GetSortValue(SortField sortField, WorkflowDocument doc)
        {
            string ret = "";
            switch (sortField.SortType)
            {
                case SortTypes.DocumentType:
                    // Only the first document type is used; a document with no types makes First
                    // throw.
                    ret = doc.DocumentTypes.First().Name;
                    break;
                case SortTypes.Origin:
                    // Compares the enum member name, not its numeric value.
                    ret = doc.OriginType.ToString();
                    break;
                case SortTypes.FileName:
                    ret = Path.GetFileName(doc.OriginalFileName);
                    break;
                case SortTypes.ExtractionField:
                    // The field is matched by name, ignoring case; no match, or no result list at
                    // all, aborts the sort with an exception.
                    var extractionResult = doc.ExtractionResults.Results?.FirstOrDefault(p => p.ExtractionField.Name.Equals((sortField.SortTypeObject as Settings.SortType.SortTypeField).ExtractionFieldName, StringComparison.InvariantCultureIgnoreCase));
                    if (extractionResult != null)
                    {
                        ret = extractionResult.Value;
                    }
                    else
                    {
                        throw new Exception("Specified extractionfield '" + (sortField.SortTypeObject as Settings.SortType.SortTypeField).ExtractionFieldName + "' does not exist");
                    }
                    break;
                default:
                    throw new Exception("Unhandled sort type: " + sortField.SortType.ToString());
            }
            if (sortField.Formatter != null)
            {
                // The formatter runs against a placeholder document and a fresh ExtractionResult
                // that carries the raw value, without cancellation.
                var prog = new Progress<object>();
                var result = new ExtractionResult() { Value = ret };
                var formattedValue = sortField.Formatter.Execute(new WorkflowDocument((string)null, string.Empty), result, _processId, prog, CancellationToken.None, SrcApplications.Other);

                // If the result is left invalid after formatting, the returned text becomes the
                // exception message.
                if (!result.IsValidationValid)
                {
                    throw new Exception(formattedValue);
                }
                else
                {
                    return formattedValue;
                }
            }
            else
            {
                return ret;
            }
        }

        public void Dispose()
        {
        }
    }
}
