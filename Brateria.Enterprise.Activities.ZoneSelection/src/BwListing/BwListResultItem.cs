/*
 * Holds one result of a listing pass over a workflow document: the action taken, the alternatives
 * and extraction result it concerns, the page, the source list, and old and new description text.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ZoneSelection.BwListing;

public class BwListResultItem
{
    public WorkflowDocument Document { get; set; }
    public List<IAlternative> Alternatives { get; set; }
    public Actions Action { get; set; }
    public IExtractionResult ExtractionResult { get; set; }
    public int PageIndex { get; set; }
    public SourceListType SourceList { get; set; } = SourceListType.Global;
    public string ExistingDescriptionValue { get; set; }
    public string NewDescriptionValue { get; set; }

    /// <summary>
    /// PageIndex, ExistingDescriptionValue and NewDescriptionValue are not set here, so they stay 0
    /// and null until assigned; sourceList becomes Global when omitted.
    /// </summary>
    public BwListResultItem(WorkflowDocument document, List<IAlternative> removedAlternatives, Actions action, IExtractionResult extractionZone, SourceListType sourceList = SourceListType.Global)
    {
        Document = document;
        Alternatives = removedAlternatives;
        Action = action;
        ExtractionResult = extractionZone;
        SourceList = sourceList;
    }

    public enum Actions
    {
        Removed,
        PageUnconfirmed,
        Added,
        RefusalGroundChanged
    }

    public enum SourceListType
    {
        Global,
        All,
        Invalid
    }
}
