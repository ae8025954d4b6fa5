/*
 * Records one undoable change to a document's zone-selection results, with the action taken and
 * the state needed to reverse it. Which properties matter depends on UndoAction; the constructor
 * sets only the document, alternatives, action and result. The other properties are left for the
 * caller to fill.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection;

public class UndoItem
{
    public UndoItem(WorkflowDocument doc, List<IAlternative> alternatives, UndoActions action, IExtractionResult res)
    {
        Document = doc;
        Alternatives = alternatives;
        UndoAction = action;
        ExtractionResult = res;

        // Only Confirmed starts with an empty Confidences list ready to collect values; for every
        // other action the list stays null unless a caller sets it.
        if (action == UndoActions.Confirmed)
        {
            Confidences = [];
        }
    }

    public WorkflowDocument Document { get; set; }
    public List<IAlternative> Alternatives { get; set; }
    public UndoActions UndoAction { get; set; }
    public string OrgActionName { get; set; }
    public string OldDescriptionValue { get; set; }
    public IExtractionResult OrgExtractionResult { get; set; }
    public IExtractionResult ExtractionResult { get; set; }
    public List<double> Confidences { get; set; }
    public int PageIndex { get; set; }
    public IEnumerable<string> Values { get; set; }
    /// <summary>
    /// Pairs of value and description in which either side may be null.
    /// </summary>
    public List<KeyValuePair<string?, string?>> ValueDescriptionPairs { get; set; }

    public enum UndoActions
    {
        Added,
        Removed,
        Confirmed,
        BlackListed,
        Assigned,
        PageUnconfirmed,
        SetDescriptionValue,
        DossierExtrapolateValuesGlobalAdd,
        DossierExtrapolateValuesAllAdd,
        DossierExtrapolateValuesInvalidAdd,
        DossierRemoveValuesGlobalAdd,
        DossierRemoveValuesAllAdd,
        DossierRemoveValuesInvalidAdd
    }
}
