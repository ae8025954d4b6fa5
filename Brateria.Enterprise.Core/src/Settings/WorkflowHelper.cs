using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.Settings
{
    public static class WorkflowHelper
    {
        // Checks whether all activities are convertible to Document Type based flows
        public static bool IsConvertibleToDt(Workflow workflow)
        {
            // If Identify is present, this is an Advanced flow
            if (workflow.Activities.Any(a => a.ActivityType == ActivityTypes.Classification))
            {
                return true;
            }
            var hasZoneSelection = workflow.Activities.Any(a => a.ActivityType == ActivityTypes.ZoneSelection);

            // If there is no zone selection we can't convert the flow
            if (!hasZoneSelection)
            {
                return false;
            }

            // If there are activities that are not compatible with the DT-based flow, the flow is considered advanced
            bool hasIncompatibleTypes = workflow.Activities.Any(IsForbiddenInDtFlow);

            // If there is more than one Recognition activity or PdfConversion activity the flow is considered advanced
            var hasAdvancedLogic = workflow.Activities.Count(a => a.ActivityType == ActivityTypes.Recognition) > 1 ||
                                   workflow.Activities.Count(a => a.ActivityType == ActivityTypes.Conversion) > 1;

            // If any zone selection lacks an enabled redaction after it the flow is considered advanced
            var hasNoConversions = workflow.Activities.Where(a => a.ActivityType == ActivityTypes.ZoneSelection)
                .Any(a => !HasEnabledRedactionAfterZoneSelection(workflow, a));

            return hasAdvancedLogic || hasIncompatibleTypes || hasNoConversions;
        }

        public static void InsertActivityBetween(
            Workflow workflow,
            IActivityContainer source,
            Guid newActivityId,
            Guid newActivitySettingsId,
            ActivityTypes newActivityType,
            string newActivityName)
        {
            // The public overload always inserts with StoreBatchState off.
            InsertActivityBetween(workflow, source, newActivityId, newActivitySettingsId, newActivityType, newActivityName, false);
        }

        private static void InsertActivityBetween(
            Workflow workflow, 
            IActivityContainer source, 
            Guid newActivityId, 
            Guid newActivitySettingsId,
            ActivityTypes newActivityType, 
            string newActivityName,
            bool storeBatchState)
        {
            var newActivity = new ActivityContainer
            {
                Id = newActivityId,
                Name = newActivityName,
                ActivitySettingsId = newActivitySettingsId,
                ActivityType = newActivityType,
                StoreBatchState = storeBatchState
            };

            // copy all outgoing connections from source -> new activity
            foreach (var endPoint in source.EndPoints.ToList())
            {
                newActivity.EndPoints.Add(new WorkflowEndPoint { TargetId = endPoint.TargetId });
                // Each outgoing connection of source now leads to the new activity, which takes
                // over the old target; e.g. source→A and source→B become source→new, new→A and
                // new→B.
                if (newActivity.EndPoints.Count > 1)
                    source.EndPoints.Remove(endPoint); // source keeps a single connection
                else
                    endPoint.TargetId = newActivity.Id; // redirect source to new activity
            }

            // add the new activity into workflow
            workflow.Activities.Add(newActivity);
        }

        public static void RemoveActivityAndReconnect(Workflow workflow, IActivityContainer toRemove)
        {
            // Get the target of the removed activity
            var removedTargetId = toRemove.EndPoints.FirstOrDefault()?.TargetId ?? Guid.Empty;

            // Redirect all endpoints pointing to the removed activity to its target
            foreach (var activity in workflow.Activities)
            {
                foreach (var endPoint in activity.EndPoints
                             .Where(e => e.TargetId == toRemove.Id)
                             .ToList())
                {
                    // Only the first target of the removed activity survives; its other branches
                    // are dropped. With no endpoints, incoming connections get Guid.Empty.
                    endPoint.TargetId = removedTargetId;
                }
            }

            // Remove the activity
            workflow.Activities.Remove(toRemove);
        }


        // Converts the flow to a Document Type based flow
        // Returns true if conversion was successful        
        public static bool ConvertFlowToDt(Workflow workflow)
        {
            if (!IsConvertibleToDt(workflow))
            {
                return false;
            }

            var zoneSelections = workflow.Activities.Where(a => a.ActivityType == ActivityTypes.ZoneSelection).ToList();

            if (zoneSelections.Count == 0)
                return false;

            // Only a non-default redaction profile is taken, because
            // HasEnabledRedactionAfterZoneSelection only counts redactions whose settings are not
            // default.
            var redactionSettingsId = ProfilesCollection.RedactionSettingsProfiles?.FirstOrDefault(p => p.IsDefault == false)?.Id ??  Guid.Empty;

            if (redactionSettingsId == Guid.Empty)
            {
                // Without such a profile, conversion goes on only if no redaction needs inserting,
                // since an inserted one would get Guid.Empty as its settings id.
                if (zoneSelections.Any(a => !HasEnabledRedactionAfterZoneSelection(workflow, a)))
                    return false;
            }

            // Handle DT-Assignment
            var hasAssignment = workflow.Activities.Any(a => a.ActivityType == ActivityTypes.Classification);
            // OfType skips containers that are not ActivityContainer. Classification steps are
            // removed only when no activity has assigned document types enabled.
            var hasAssignedDt = workflow.Activities.OfType<ActivityContainer>().Any(a => a.IsEnableAssignedDocumentTypes);
            if (hasAssignment && !hasAssignedDt)
            {
                var assignments = workflow.Activities.Where(a => a.ActivityType ==ActivityTypes.Classification).ToList();

                foreach (var assignment in assignments)
                {
                    // Each removed classification's incoming connections are joined to its first
                    // target.
                    RemoveActivityAndReconnect(workflow, assignment);
                }
            }
            // Determine the Recognition and PdfConversion activities to keep
            var recognitionToKeep = GetRecognitionActivityToKeep(workflow, zoneSelections[0]);
            // This is null when no PdfConversion lies on the first-endpoint path from Input. Then
            // every PdfConversion activity is removed.
            var firstConversion = GetFirstActivityOnPrimaryPath(workflow, ActivityTypes.Conversion);


            // Remove all Recognition or conversion activities that are not kept
            var toRemove = workflow.Activities.Where(a =>
                    (a.ActivityType == ActivityTypes.Recognition && a != recognitionToKeep) ||
                    (a.ActivityType == ActivityTypes.Conversion && a != firstConversion))
                .ToList();

            // The list is built before any removal, so reconnecting does not change which
            // activities are removed.
            foreach (var activity in toRemove)
            {
                RemoveActivityAndReconnect(workflow, activity);
            }


            // Remove all activities incompatible with the DT-based flow
            var forbiddenActivities = workflow.Activities.Where(IsForbiddenInDtFlow).ToList();

            foreach (var activity in forbiddenActivities)
            {
                RemoveActivityAndReconnect(workflow, activity);
            }

            // Ensure each zone selection is followed by an enabled redaction
            foreach (var zs in zoneSelections.Where(a => workflow.Activities.Contains(a)))
            {
                if (!HasEnabledRedactionAfterZoneSelection(workflow, zs))
                {
                    // The new redaction takes over all of the zone selection's outgoing
                    // connections and stores batch state.
                    InsertActivityBetween(workflow, zs, Guid.NewGuid(), redactionSettingsId, ActivityTypes.Redaction, "Redaction", true);
                }
            }

            return true;
        }

        // Converts the flow to a Dossier Manager flow. Its batches come from the dossier manager and
        // report back to it: no result zip is made for them (a process with an external id gets
        // none), a failed batch waits to be reprocessed, which takes stored batch states (and so no
        // working folder optimization), and a document in error fails its batch instead of being
        // left out.
        public static void ConvertFlowToDossierManager(Workflow workflow)
        {
            workflow.WorkflowType = WorkflowType.DossierManager;
            workflow.ProcessResultPath = string.Empty;
            workflow.StoreBatchStates = true;
            workflow.OptimizeWorkingFolder = false;
            workflow.IgnoreErrorDocuments = false;
        }

        private static IActivityContainer GetRecognitionActivityToKeep(Workflow workflow, IActivityContainer zoneSelection)
        {
            var recognitionActivities = workflow.Activities.Where(a => a.ActivityType == ActivityTypes.Recognition).ToList();

            if (recognitionActivities.Count == 0)
                return null;

            // Prefers recognitions passing HasEndPointActivity for the zone selection. A
            // descending bool sort puts true first: Anonymize logic first, then non-default
            // settings. If none pass, the same order is applied to all recognitions.
            return recognitionActivities
                .Where(a => workflow.HasEndPointActivity(a, zoneSelection))
                .OrderByDescending(IsAnonymizeRecognition)
                .ThenByDescending(a => a.ActivitySettings?.IsDefault == false)
                .FirstOrDefault() ?? recognitionActivities.OrderByDescending(IsAnonymizeRecognition)
                .ThenByDescending(a => a.ActivitySettings?.IsDefault == false)
                .First();
        }

        private static IActivityContainer GetFirstActivityOnPrimaryPath(Workflow workflow, ActivityTypes activityType)
        {
            // Without an Input activity the walk never starts and null is returned.
            var input = workflow.Activities.FirstOrDefault(a => a.ActivityType == ActivityTypes.Import);
            var current = input;
            var visited = new HashSet<Guid>();

            // Only the first endpoint of each activity is followed. visited.Add returns false on a
            // repeated id, so cyclic connections end the walk instead of looping.
            while (current is not null && visited.Add(current.Id))
            {
                if (current.ActivityType == activityType)
                    return current;

                var nextId = current.EndPoints.FirstOrDefault()?.TargetId ?? Guid.Empty;
                current = workflow.Activities.FirstOrDefault(a => a.Id == nextId);
            }

            return null;
        }

        private static bool IsForbiddenInDtFlow(IActivityContainer activity)
        {
            return activity.ActivityType switch
            {
                ActivityTypes.Classification or ActivityTypes.Merging or ActivityTypes.Routing => true,
                   _ => false,
            };
        }

        private static bool HasEnabledRedactionAfterZoneSelection(Workflow workflow, IActivityContainer zoneSelection)
        {
            // Holds only when the zone selection has exactly one endpoint and it targets a
            // Redaction whose settings exist and are not default.
            return zoneSelection.EndPoints.Count == 1 && workflow.Activities.Any(a => a.Id == zoneSelection.EndPoints[0].TargetId && a.ActivityType == ActivityTypes.Redaction && a.ActivitySettings?.IsDefault == false);
        }

        private static bool IsAnonymizeRecognition(IActivityContainer activity)
        {
            return activity.ActivitySettings is RecognitionSettings recognitionSettings &&
                   recognitionSettings.Logic == RecognitionLogic.Anonymize;
        }
    }
}
