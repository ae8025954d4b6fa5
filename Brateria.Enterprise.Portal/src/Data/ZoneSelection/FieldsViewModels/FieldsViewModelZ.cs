/*
 * Holds the zone-selection state for one workflow document, or for the batch as a whole, and
 * decides where the user goes after confirming a zone. Assigning Document (for document fields) or
 * DocProcess (for batch fields) attaches the matching extraction results to the configured
 * validation fields. A newly assigned document also raises the batch's document-loaded script
 * event once per document id. MoveToNextField first runs CheckOverlappingZones, which flags
 * overlapping alternatives on the current page, then confirms the selected zone's alternative and
 * moves to the earliest open field, an unconfirmed page or the next document.
 */
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.FieldsViewModels
{
    public class FieldsViewModelZ : IDisposable
    {
        /// <summary>
        /// Backing field of Document; writing it directly skips the setter's field generation and
        /// document-loaded event.
        /// </summary>
        internal Common.Structures.WorkflowDocument document;
        private Common.Interfaces.IDocumentProcess _docProcess;
        /// <summary>
        /// Set at the end of Dispose(bool) so the child field view models are disposed only once.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Created on first read by the Fields getter and dropped in Dispose.
        /// </summary>
        private List<FieldBaseViewModelZ> _fields;

        public FieldsViewModelZ(Common.Structures.WorkflowDocument doc, ZoneSelectionSettings settings, ZoneSelectionBatchViewModel parent, FieldTypes fieldType, Common.Interfaces.IDocumentProcess docProcess)
        {
            Settings = settings;
            FieldType = fieldType;
            Parent = parent;
            // Assigned last because its setter reads FieldType, Settings and Parent, which must
            // already be in place.
            Document = doc;
        }

        internal ZoneSelectionBatchViewModel Parent { get; set; }

        internal Common.Structures.WorkflowDocument Document
        {
            get
            {
                return document;
            }
            set
            {
                // Reassigning the same document does nothing, so results are not regenerated and
                // the load event is not reconsidered.
                if (document != value)
                {
                    document = value;

                    if (FieldType == FieldTypes.Document && value != null)
                        GenerateFieldsCollection(document.ExtractionResults);

                    // The id list on Parent makes the script event fire at most once per document
                    // id for that parent, even if the document is set again later; a null value,
                    // as set by Dispose, only clears the field.
                    if (value != null)
                        if (Settings != null)
                            if (!Parent.DocumentLoadedProcessedIds.Contains(document.DocumentId))
                            {
                                Parent.DocumentLoadedProcessedIds.Add(document.DocumentId);
                                Parent.ScriptEventHelper.ProcessDocumentLoaded(value, Settings.Name);
                            }
                }
            }
        }

        public Common.Interfaces.IDocumentProcess DocProcess
        {
            get
            {
                return _docProcess;
            }

            set
            {
                if (_docProcess != value)
                {
                    _docProcess = value;

                    // The batch's own results make the fields of batch fields, as the validation
                    // fields take them; document fields are made when the document is set.
                    if (FieldType == FieldTypes.Batch && value != null)
                        GenerateFieldsCollection(_docProcess.ExtractionResults);
                }
            }
        }

        public ZoneSelectionSettings Settings { get; set; }

        public FieldTypes FieldType { get; set; }

        public List<FieldBaseViewModelZ> Fields
        {
            get
            {
                // Because the list is created on demand, this getter never returns null.
                if (_fields == null) _fields = new List<FieldBaseViewModelZ> { };
                return _fields;
            }
        }

        /// <summary>
        /// Links each configured validation field to the extraction result with the same name,
        /// writing it into the field's ExtractionResult.
        /// </summary>
        internal void GenerateFieldsCollection(Common.Interfaces.IExtractionResults results)
        {
            Fields.Clear();

            // Settings is read before the null check on results, so it must be set before this is
            // called.
            var optValFields = Settings.DocumentValFields;

            if (results != null)
                foreach (var fieldVal in optValFields)
                {
                    // Names match case-insensitively under the invariant culture; with duplicate
                    // names the first result wins.
                    var extractionResult = results.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(fieldVal.Name, System.StringComparison.InvariantCultureIgnoreCase));
                    // A configured field with no matching result keeps whatever ExtractionResult
                    // it already had.
                    if (fieldVal is not null && extractionResult is not null)
                    {
                        fieldVal.ExtractionResult = extractionResult;
                    }
                }
        }

        /// <summary>
        /// Confirms the selected zone and moves the viewer to the next place needing attention.
        /// </summary>
        internal async Task MoveToNextField()
        {
            Parent.LogDebug("Start MovetoNextfield");

            // An overlap does not stop navigation: it only unconfirms the current page and reports
            // the error before the steps below run.
            if (CheckOverlappingZones())
            {
                Parent.ImageViewerViewModel.CurrentMedium.ValidationPages[Parent.ImageViewerViewModel.PageIndex].IsZoneSelectionConfirmed = false;
                Parent.SendError("Message_Error_OverlappingFields");
            }

            var validationZone = Parent.ImageViewerViewModel.SelectedResizableZone;
            // With no selected zone nothing is confirmed and the viewer does not move, although
            // the overlap check above has already run.
            if (validationZone == null)
                return;

            validationZone.GetCurrentAlternative().IsValidationConfirmed = true;

            var nextFieldAlternatives = new List<IAlternative>();

            // For each result, picks its earliest alternative that has a line and is still
            // unconfirmed, has an invalid zone or was modified.
            foreach (var valField in Document.ExtractionResults.Results)
            {
                var confirmedAlt = valField.Alternatives
                    .Where(p => p.Line is not null
                        && (p.IsValidationConfirmed == false
                        || p.IsValidationZoneInvalid
                        || p.IsValidationModified))
                    .OrderBy(p => p.MediaIndex)
                    .ThenBy(p => p.PageIndex)
                    .ThenBy(p => p.Line.Top)
                    .ThenBy(p => p.Line.Left)
                    .FirstOrDefault();

                // Fill Remaining fields
                if (confirmedAlt is not null)
                {
                    // A modified alternative is not a target on this call; only its flag is
                    // cleared, so on a later call it is chosen again only if it is still
                    // unconfirmed or invalid.
                    if (confirmedAlt.IsValidationModified)
                        confirmedAlt.IsValidationModified = false;
                    else
                        nextFieldAlternatives.Add(confirmedAlt);
                }
            }



            // Same ordering as above, so the target is the earliest open alternative across all
            // fields.
            var nextFieldAlt = nextFieldAlternatives
                .OrderBy(p => p.MediaIndex)
                .ThenBy(p => p.PageIndex)
                .ThenBy(p => p.Line.Top)
                .ThenBy(p => p.Line.Left)
                .FirstOrDefault();
            // Unless only invalid fields need confirming, unconfirmed pages compete with fields
            // for the next stop.
            if (Settings.ConfirmType != ValidationConfirmTypes.InvalidField && !Document.IsZoneSelectionPagesConfirmed)
            {
                var firstMedium = Document.Media.First(p => !p.IsZoneSelectionPagesConfirmed);
                // Looks for the first unconfirmed page of the first unconfirmed medium at or after
                // the viewer's current page; -1 means none.
                var nextPageIndex = firstMedium.ValidationPages.FindIndex(p => !p.IsZoneSelectionConfirmed
                    && p.Index >= Parent.ImageViewerViewModel.PageIndex);

                if (nextFieldAlt is not null)
                {
                    if (Document.Media.IndexOf(firstMedium) <= nextFieldAlt.MediaIndex)
                    {
                        // Example: the viewer is on page 0, page 1 is unconfirmed and the next
                        // field is on page 2 of the same medium; 1 <= 2, so page 1 is shown first.
                        if (nextPageIndex > -1 && nextPageIndex <= nextFieldAlt.PageIndex)
                        {
                            Parent.ImageViewerViewModel.PageIndex = nextPageIndex;
                        }
                        else
                        {
                            MoveToZoneSelectionZone(nextFieldAlt);
                        }
                    }
                    else
                    {
                        // The first unconfirmed medium comes after the field's medium, so the
                        // field is visited first.
                        MoveToZoneSelectionZone(nextFieldAlt);
                    }
                }
                else
                {
                    if (nextPageIndex > -1)
                    {
                        Parent.ImageViewerViewModel.PageIndex = nextPageIndex;
                    }
                    else
                    {
                        // No open field and no unconfirmed page remains here, so the batch moves
                        // on.
                        await Parent.MoveToNextDocument();
                    }
                }
            }
            else
            {
                if (nextFieldAlt is not null)
                {
                    MoveToZoneSelectionZone(nextFieldAlt);
                }
                else
                {
                    // Modified flags are cleared before leaving so they do not carry over when the
                    // document is shown again.
                    Document.ExtractionResults.Results
                    .Where(p => p.IsValidationModified)
                    .ToList()
                    .ForEach(p => p.IsValidationModified = false);
                    await Parent.MoveToNextDocument();
                }
            }

            Parent.LogDebug("End MoveToNextField");
        }

        /// <summary>
        /// Shows the alternative's page and reports an error when no zone on the viewer holds that
        /// alternative.
        /// </summary>
        private void MoveToZoneSelectionZone(IAlternative alt)
        {
            Parent.ImageViewerViewModel.PageIndex = alt.PageIndex;

            // For interface-typed operands, == compares references, so the zone must hold this
            // exact alternative object.
            var zone = Parent.ImageViewerViewModel.Zones.FirstOrDefault(p => p.GetCurrentAlternative() == alt);
            if (zone is null)
            {
                Parent.LogError(null, "Error validating field " + zone?.GetDescriptionValue());
                Parent.SendError("Message_Error_DocumentValidationFailed");
            }
        }

        internal bool CheckOverlappingZones()
        {
            // With restriction level None, the method returns at once, without logging and without
            // refreshing the viewer's zones.
            if (Settings.ZoneOverlapRestrictionLevel == ZoneOverlapRestrictionLevels.None) return false;
            Parent.LogDebug("Start checkOverlappingzones");
            var cfAlts = new List<IAlternative>();
            var valFields = Settings.DocumentValFields.ToList();
            var result = false;

            foreach (var valField in valFields)
            {
                var confirmedAlt = Document.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, System.StringComparison.OrdinalIgnoreCase));

                if (confirmedAlt is not null)
                {
                    // Only alternatives whose line lies on the viewer's current page are checked.
                    var altsOnCurrentPage = confirmedAlt.Alternatives.Where(p => p.Line is not null && p.Line.PageIndex == Parent.ImageViewerViewModel.PageIndex);

                    foreach (var alt in altsOnCurrentPage)
                    {
                        // High keeps alternatives at or above the field's upper confidence, Medium
                        // those at or above the lower one, Low all of them; any other level adds
                        // none.
                        switch (Settings.ZoneOverlapRestrictionLevel)
                        {
                            case ZoneOverlapRestrictionLevels.High:
                                if (alt.Confidence >= valField.ValidConfidenceUpper)
                                    cfAlts.Add(alt);
                                break;
                            case ZoneOverlapRestrictionLevels.Medium:
                                if (alt.Confidence >= valField.ValidConfidenceLower)
                                    cfAlts.Add(alt);
                                break;
                            case ZoneOverlapRestrictionLevels.Low:
                                cfAlts.Add(alt);
                                break;
                        }
                    }
                }
            }

            if (cfAlts.Any())
            {
                var maxMedium = cfAlts.Max(p => p.MediaIndex);

                for (int iMedia = 0; iMedia <= maxMedium; iMedia++)
                {
                    // DefaultIfEmpty(-1) makes the page loop skip media that have no collected
                    // alternatives.
                    var maxPage = cfAlts.Where(p => p.MediaIndex == iMedia).Select(p => p.PageIndex).DefaultIfEmpty(-1).Max();
                    for (int iPage = 0; iPage <= maxPage; iPage++)
                    {
                        var altsPerPage = cfAlts.Where(p => p.MediaIndex == iMedia && p.PageIndex == iPage)
                            .OrderBy(p => p.Line.Top).ToList();

                        // Flags are reset only on the collected alternatives, so alternatives
                        // filtered out keep their previous flag.
                        altsPerPage.ForEach(p => p.IsValidationZoneInvalid = false);

                        for (int s = 0; s < altsPerPage.Count - 1; s++)
                        {
                            for (int i = s + 1; i < altsPerPage.Count; i++)
                            {
                                // Inclusive rectangle test, so touching edges count as an overlap:
                                // Left 10 to Right 50 against Left 50 to Right 90 gives 10 <= 90
                                // and 50 >= 50.
                                if (altsPerPage[s].Line.Left <= altsPerPage[i].Line.Right &&
                                    altsPerPage[s].Line.Right >= altsPerPage[i].Line.Left &&
                                    altsPerPage[s].Line.Top <= altsPerPage[i].Line.Bottom &&
                                    altsPerPage[s].Line.Bottom >= altsPerPage[i].Line.Top)
                                {
                                    altsPerPage[s].IsValidationZoneInvalid = true;
                                    altsPerPage[i].IsValidationZoneInvalid = true;
                                    result = true;
                                }
                            }
                        }
                    }
                }
            }

            // Refreshes the viewer so the new invalid flags are drawn.
            Parent.ImageViewerViewModel.UpdateZoneSelectionZones();
            Parent.LogDebug("End CheckOverlappingZones");
            return result;
        }


        /// <summary>
        /// Disposes the managed state and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Parent.LogDebug("Disposing Fields");
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool disposing)
        {
            Parent.LogDebug("Disposing Fields {disposing}", disposing);
            if (_isDisposed)
                return;
            if (disposing)
            {
                // Setting null through the property skips field generation and the load event,
                // because both require a non-null value.
                Document = null;
                Settings = null;
                // Each child field view model is disposed before the list is cleared and released.
                Fields?.ForEach(p => p.Dispose());
                Fields?.Clear();
                _fields = null;
                Parent = null;
            }
            _isDisposed = true;
        }
    }
}
