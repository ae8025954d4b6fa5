/*
 * Narrows Entity Framework queries over Process and StatsProcess rows to what a user may see and
 * to the filters picked in the portal, by chaining Where clauses onto an IQueryable without
 * running it. BuildUserProcessOverviewQuery first applies claim-based scoping, then each
 * overview-state condition, then each field condition in list order, so all of them are combined
 * with AND. BuildUserProcessStatsOverviewQuery does the same for statistics rows but skips
 * project, account and workflow scoping and overview states. Conditions marked as advanced go
 * through expression builders that can OR two conditions or compare dates, and the rest go through
 * per-field switch statements.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Structures.DbContexts;
using System.Globalization;
using System.Linq.Expressions;

namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// Stateless holder of static query helpers; every method takes a query and returns a new,
    /// further-filtered query, so callers must use the returned value rather than the one they
    /// passed in.
    /// </summary>
    public class ProcessQueryBuilder
    {
        /// <summary>
        /// Returns the Process query narrowed by the user's claims and by filterConditions. A null
        /// or empty condition list leaves only the claims filters in place. The context parameter
        /// is not read in this method.
        /// </summary>
        public static IQueryable<Process> BuildUserProcessOverviewQuery(
            SqlDbContext context,
            IQueryable<Process> query,
            ClaimsGroup cg,
            List<FilterCondition> filterConditions)
        {
            // Claims filters come first so that every later condition only ever narrows rows the
            // user is already allowed to see.
            query = ApplyClaimsGroupFilters(query, cg);

            // Handle OverviewState conditions separately - they need to be applied in order
            // as they may contain complex, mutually exclusive query logic
            if (filterConditions != null && filterConditions.Any())
            {
                // Conditions whose OverviewState is None are skipped here; each remaining one adds
                // its own Where, so two include states both have to hold. For example, Processing
                // together with Error returns no rows, because Processing requires ActivityState
                // to differ from Error.
                var overviewStateConditions = filterConditions.Where(p => p.OverviewState != OverviewStates.None).ToList();
                foreach (var condition in overviewStateConditions)
                {
                    query = ApplyOverviewStateFilter(query, condition);
                }
            }

            // Every condition is passed here again, including those handled above;
            // ApplySingleFilterCondition switches only on FieldName and never reads OverviewState,
            // so a condition affects this pass only through its field, value and comparison.
            if (filterConditions != null && filterConditions.Any())
            {
                foreach (var filterCondition in filterConditions)
                {
                    query = ApplySingleFilterCondition(query, filterCondition);
                }
            }

            return query;
        }

        /// <summary>
        /// Statistics counterpart of the overview query; it returns StatsProcess rows narrowed only
        /// by the dossier-manager rule and by field conditions.
        /// </summary>
        public static IQueryable<StatsProcess> BuildUserProcessStatsOverviewQuery(
            SqlDbContext context,
            IQueryable<StatsProcess> query,
            ClaimsGroup cg,
            List<FilterCondition> filterConditions)
        {
            // The caller keeps only the rows of the user's projects, accounts and workflows;
            // dossier-manager processes are hidden here, as in the overview query. Overview states
            // are not applied to the statistics query; only field conditions narrow it further.
            if (!cg.AllowedWorkflows.Any(w => cg.HasGeneralClaim(ClaimTypesGeneral.A_ViewOverviewDm, w.Id)))
            {
                query = query.Where(p => !p.IsDossierManagerProcess);
            }

            // Fields with no case in ApplySingleFilterConditionStats, such as ActivityState,
            // ProcessState, Priority and ProcessIds, fall through its switch and leave the
            // statistics query unchanged.
            if (filterConditions != null && filterConditions.Any())
            {
                foreach (var filterCondition in filterConditions)
                {
                    query = ApplySingleFilterConditionStats(query, filterCondition);
                }
            }

            return query;
        }

        /// <summary>
        /// Applies claims-based filters for projects, accounts, and workflows
        /// </summary>
        private static IQueryable<Process> ApplyClaimsGroupFilters(IQueryable<Process> query, ClaimsGroup cg)
        {
            // When HasProject(-1) is true no project restriction is added; otherwise rows must
            // have a ProjectId in AllowedProjects. The account and workflow checks below follow
            // the same pattern.
            if (!cg.HasProject(-1))
            {
                query = query.Where(p => cg.AllowedProjects.Contains((int)p.ProjectId));
            }

            if (!cg.HasAccount(-1))
            {
                query = query.Where(p => cg.AllowedAccounts.Contains((int)p.AccountId));
            }

            if (!cg.HasWorkflow(-1))
            {
                // The workflow ids are projected from AllowedWorkflows inside the expression, so
                // the list is read when the query is translated, not now.
                query = query.Where(p => cg.AllowedWorkflows.Select(w => w.Id).Contains((int)p.WorkflowId));
            }

            // True as soon as any allowed workflow carries the A_ViewOverviewDm general claim; one
            // such workflow is enough to keep dossier-manager processes for all workflows.
            bool hasAccessToDossiers = false;
            foreach (var w in cg.AllowedWorkflows)
            {
                if (cg.HasGeneralClaim(ClaimTypesGeneral.A_ViewOverviewDm, w.Id))
                {
                    hasAccessToDossiers = true;
                }
            }
            // Without that claim on any workflow, dossier-manager processes are removed from the
            // result entirely.
            if (!hasAccessToDossiers)
            {
                query = query.Where(p => !p.IsDossierManagerProcess);
            }

            return query;
        }

        /// <summary>
        /// Applies OverviewState filter using simple IQueryable operations
        /// </summary>
        private static IQueryable<Process> ApplyOverviewStateFilter(IQueryable<Process> query, FilterCondition filterCondition)
        {
            // Every comparison other than NotEqual is treated as "include rows in this state";
            // NotEqual selects the rows outside it. In each case below the exclude predicate is
            // the logical negation of the include predicate, so the two together cover every row.
            bool isIncludeCondition = filterCondition.Condition != FilterCondition.Conditions.NotEqual;
            switch (filterCondition.OverviewState)
            {
                case OverviewStates.Downloadable:
                    query = isIncludeCondition ? query.Where(p => false) : query.Where(p => true);
                    break;

                // Processing means not yet Processed, not in Error and with the external activity
                // still unfinished. An unprocessed Import row that is Ready in the activity state
                // therefore matches both Processing and Queue.
                case OverviewStates.Processing:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => p.ProcessState != ProcessStates.Processed && p.ActivityState != ActivityStates.Error && !p.IsExternalActivityFinished);
                    }
                    else
                    {
                        query = query.Where(p => p.ProcessState == ProcessStates.Processed || p.ActivityState == ActivityStates.Error || p.IsExternalActivityFinished);
                    }
                    break;

                // Queue is an unprocessed row whose activity is an Import in the Ready state.
                case OverviewStates.Queue:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => p.ProcessState != ProcessStates.Processed && p.ActivityState == ActivityStates.Ready && p.ActivityType == ActivityTypes.Import);
                    }
                    else
                    {
                        query = query.Where(p => p.ProcessState == ProcessStates.Processed || p.ActivityState != ActivityStates.Ready || p.ActivityType != ActivityTypes.Import);
                    }
                    break;

                // Completing covers unprocessed, non-error rows whose external activity has
                // finished, plus any row whose ActivityState is Completed whatever its
                // ProcessState. For unprocessed rows that are not in error,
                // IsExternalActivityFinished decides between Processing and Completing.
                case OverviewStates.Completing:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => (p.ProcessState != ProcessStates.Processed && p.ActivityState != ActivityStates.Error && p.IsExternalActivityFinished) || p.ActivityState == ActivityStates.Completed);
                    }
                    else
                    {
                        query = query.Where(p => (p.ProcessState == ProcessStates.Processed || p.ActivityState == ActivityStates.Error || !p.IsExternalActivityFinished) && p.ActivityState != ActivityStates.Completed);
                    }
                    break;

                // InUse and Suspended both require ProcessState Processed and differ only in the
                // ActivityState they match.
                case OverviewStates.InUse:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => p.ProcessState == ProcessStates.Processed && p.ActivityState == ActivityStates.Processing);
                    }
                    else
                    {
                        query = query.Where(p => p.ProcessState != ProcessStates.Processed || p.ActivityState != ActivityStates.Processing);
                    }
                    break;

                case OverviewStates.Suspended:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => p.ProcessState == ProcessStates.Processed && p.ActivityState == ActivityStates.Suspended);
                    }
                    else
                    {
                        query = query.Where(p => p.ProcessState != ProcessStates.Processed || p.ActivityState != ActivityStates.Suspended);
                    }
                    break;

                // The three module states below each require ProcessState Processed and accept
                // either of two ActivityTypes values, one with and one without the Module prefix.
                case OverviewStates.ZoneSelectionModule:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => p.ProcessState == ProcessStates.Processed && (p.ActivityType == ActivityTypes.ModuleZoneSelection || p.ActivityType == ActivityTypes.ZoneSelection));
                    }
                    else
                    {
                        query = query.Where(p => p.ProcessState != ProcessStates.Processed || (p.ActivityType != ActivityTypes.ModuleZoneSelection && p.ActivityType != ActivityTypes.ZoneSelection));
                    }
                    break;

                case OverviewStates.DocReviewModule:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => p.ProcessState == ProcessStates.Processed && (p.ActivityType == ActivityTypes.ModuleDocReview || p.ActivityType == ActivityTypes.DocReview));
                    }
                    else
                    {
                        query = query.Where(p => p.ProcessState != ProcessStates.Processed || (p.ActivityType != ActivityTypes.ModuleDocReview && p.ActivityType != ActivityTypes.DocReview));
                    }
                    break;

                case OverviewStates.ValidationModule:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => p.ProcessState == ProcessStates.Processed && (p.ActivityType == ActivityTypes.ModuleValidation || p.ActivityType == ActivityTypes.Validation));
                    }
                    else
                    {
                        query = query.Where(p => p.ProcessState != ProcessStates.Processed || (p.ActivityType != ActivityTypes.ModuleValidation && p.ActivityType != ActivityTypes.Validation));
                    }
                    break;

                // Error ignores ProcessState and matches on ActivityState alone, so it can overlap
                // any of the Processed states above.
                case OverviewStates.Error:
                    if (isIncludeCondition)
                    {
                        query = query.Where(p => p.ActivityState == ActivityStates.Error);
                    }
                    else
                    {
                        query = query.Where(p => p.ActivityState != ActivityStates.Error);
                    }
                    break;
            }

            return query;
        }

        /// <summary>
        /// Applies FilterCondition using simple IQueryable operations
        /// </summary>
        private static IQueryable<Process> ApplySingleFilterCondition(IQueryable<Process> query, FilterCondition filterCondition)
        {
            // A null entry in the condition list is skipped rather than failing.
            if (filterCondition == null)
            {
                return query;
            }

            // Handle advanced filter features (OR conditions, string and date operations)
            if (IsAdvancedCondition(filterCondition))
            {
                // Advanced conditions bypass the switch below entirely, so for them neither the
                // "null" keyword nor the per-field rules here apply.
                return ApplyAdvancedCondition(
                    query,
                    filterCondition,
                    BuildAdvancedProcessPredicate);
            }

            // The value is lower-cased once and compared against lower-cased columns, which makes
            // the text cases below case-insensitive. A null Value becomes an empty string, and
            // Contains of an empty string matches every non-null column.
            string filterValue = filterCondition.Value?.ToLower() ?? "";
            // The literal text null, in any case after lowering (e.g. "NULL" becomes "null"), asks
            // for rows whose field is missing or blank instead of a text match.
            bool isNullFilter = filterValue.Equals("null");
            bool isIncludeCondition = filterCondition.Condition != FilterCondition.Conditions.NotEqual;

            switch (filterCondition.FieldName)
            {
                // Free-text search across several columns at once: the row matches if any text
                // column contains the value, or if the value parses as the row's Id or as its
                // ActivityState.
                case FilterCondition.Fields.All:
                    {
                        // Try to parse as integer for Process.Id filter
                        bool isNumeric = int.TryParse(filterValue, out int filterInt);

                        // Try to parse as ActivityStates for ActivityState filter
                        bool isActivityState = Enum.TryParse<ActivityStates>(filterValue, true, out ActivityStates activityStateQuery);

                        // Null checks come before ToLower on each column so the expression also
                        // holds if it is evaluated in memory; a null navigation or column simply
                        // fails that branch.
                        if (isIncludeCondition)
                        {
                            query = query.Where(p =>
                                (p.AccessLabel != null && p.AccessLabel.ToLower().Contains(filterValue)) ||
                                (p.ProcessTag1 != null && p.ProcessTag1.ToLower().Contains(filterValue)) ||
                                (p.ProcessTagDescription != null && p.ProcessTagDescription.ToLower().Contains(filterValue)) ||
                                (p.Workflow != null && p.Workflow.Name.ToLower().Contains(filterValue)) ||
                                (p.Account != null && p.Account.Name.ToLower().Contains(filterValue)) ||
                                (isNumeric && p.Id == filterInt) ||
                                (isActivityState && p.ActivityState == activityStateQuery) ||
                                (p.ProcessNote != null && p.ProcessNote.ToLower().Contains(filterValue)) ||
                                (p.LastActiveUser != null && p.LastActiveUser.ToLower().Contains(filterValue))
                            );
                        }
                        else
                        {
                            // Exclude form by De Morgan: a row is kept only if no column matches,
                            // and null columns count as not matching, so rows with empty fields
                            // are kept.
                            query = query.Where(p =>
                                (p.AccessLabel == null || !p.AccessLabel.ToLower().Contains(filterValue)) &&
                                (p.ProcessTag1 == null || !p.ProcessTag1.ToLower().Contains(filterValue)) &&
                                (p.ProcessTagDescription == null || !p.ProcessTagDescription.ToLower().Contains(filterValue)) &&
                                (p.Workflow == null || !p.Workflow.Name.ToLower().Contains(filterValue)) &&
                                (p.Account == null || !p.Account.Name.ToLower().Contains(filterValue)) &&
                                (!isNumeric || p.Id != filterInt) &&
                                (!isActivityState || p.ActivityState != activityStateQuery) &&
                                (p.ProcessNote == null || !p.ProcessNote.ToLower().Contains(filterValue)) &&
                                (p.LastActiveUser == null || !p.LastActiveUser.ToLower().Contains(filterValue))
                            );
                        }
                    }
                    break;

                case FilterCondition.Fields.ProcessId:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrEmpty(p.Id.ToString())) : query.Where(p => !string.IsNullOrEmpty(p.Id.ToString()));
                    }
                    else
                    {
                        // The Id is compared as text, so a value of "12" matches Ids 12, 112 and
                        // 1203, not only 12.
                        query = isIncludeCondition ? query.Where(p => p.Id.ToString().ToLower().Contains(filterValue)) : query.Where(p => !p.Id.ToString().ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessIds:
                    if (!isNullFilter)
                    {
                        // The value is split on hyphens into separate Ids with blanks dropped:
                        // "12-34" becomes "12" and "34". A value made only of hyphens yields no
                        // ids and leaves the query unchanged.
                        var validIds = filterValue.Split('-').Select(id => id.Trim()).Where(id => !string.IsNullOrEmpty(id));

                        if (validIds.Any())
                        {
                            // Each id is again a substring match on the Id text, so with "12-34"
                            // the Id 1234 matches through either part; the exclude form drops a
                            // row if any part matches.
                            query = isIncludeCondition ? query.Where(p => validIds.Any(id => p.Id.ToString().ToLower().Contains(id))) : query.Where(p => !validIds.Any(id => p.Id.ToString().ToLower().Contains(id)));
                        }
                    }
                    break;

                // Each tag field below uses one pattern: the null keyword matches null, empty or
                // whitespace-only values, and other text matches by lower-cased Contains, with
                // null values failing include and passing exclude.
                case FilterCondition.Fields.ProcessTag1:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag1)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag1));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag1 != null && p.ProcessTag1.ToLower().Contains(filterValue)) :
                            query.Where(p => p.ProcessTag1 == null || !p.ProcessTag1.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag2:

                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag2)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag2));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag2 != null && p.ProcessTag2.ToLower().Contains(filterValue)) :
                            query.Where(p => p.ProcessTag2 == null || !p.ProcessTag2.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag3:

                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag3)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag3));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag3 != null && p.ProcessTag3.ToLower().Contains(filterValue)) :
                         query.Where(p => p.ProcessTag3 == null || !p.ProcessTag3.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag4:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag4)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag4));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag4 != null && p.ProcessTag4.ToLower().Contains(filterValue)) :
                        query.Where(p => p.ProcessTag4 == null || !p.ProcessTag4.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag5:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag5)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag5));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag5 != null && p.ProcessTag5.ToLower().Contains(filterValue)) :
                        query.Where(p => p.ProcessTag5 == null || !p.ProcessTag5.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTagDesc:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTagDescription)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTagDescription));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTagDescription != null && p.ProcessTagDescription.ToLower().Contains(filterValue)) :
                        query.Where(p => p.ProcessTagDescription == null || !p.ProcessTagDescription.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.AccessLabel:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.AccessLabel)) : query.Where(p => !string.IsNullOrWhiteSpace(p.AccessLabel));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.AccessLabel != null && p.AccessLabel.ToLower().Contains(filterValue)) :
                        query.Where(p => p.AccessLabel == null || !p.AccessLabel.ToLower().Contains(filterValue));
                    }
                    break;

                // A missing Account row counts as blank, so the null keyword matches both
                // processes without an account and accounts whose Name is blank; Workflow below
                // follows the same rule.
                case FilterCondition.Fields.Account:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => p.Account == null || string.IsNullOrWhiteSpace(p.Account.Name)) :
                            query.Where(p => p.Account != null && !string.IsNullOrWhiteSpace(p.Account.Name));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.Account != null && p.Account.Name.ToLower().Contains(filterValue)) :
                            query.Where(p => p.Account == null || !p.Account.Name.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.Workflow:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => p.Workflow == null || string.IsNullOrWhiteSpace(p.Workflow.Name)) :
                            query.Where(p => p.Workflow != null && !string.IsNullOrWhiteSpace(p.Workflow.Name));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.Workflow != null && p.Workflow.Name.ToLower().Contains(filterValue)) :
                            query.Where(p => p.Workflow == null || !p.Workflow.Name.ToLower().Contains(filterValue));
                    }
                    break;

                // The value is parsed into ActivityStates case-insensitively; text that does not
                // parse adds no filter at all.
                case FilterCondition.Fields.ActivityState:
                    if (isNullFilter)
                    {
                        if (!isIncludeCondition)
                        {
                            query = query.Where(p => true);
                        }
                    }
                    else
                    {
                        if (Enum.TryParse<ActivityStates>(filterValue, true, out ActivityStates activityState))
                        {
                            query = isIncludeCondition ? query.Where(p => p.ActivityState == activityState) : query.Where(p => p.ActivityState != activityState);
                        }
                    }
                    break;

                case FilterCondition.Fields.ProcessState:
                    if (isNullFilter)
                    {
                        if (!isIncludeCondition)
                        {
                            query = query.Where(p => true);
                        }
                    }
                    else
                    {
                        // Same rule for ProcessState: unparseable text leaves the query unchanged
                        // rather than excluding every row.
                        if (Enum.TryParse<ProcessStates>(filterValue, true, out ProcessStates processState))
                        {
                            query = isIncludeCondition ? query.Where(p => p.ProcessState == processState) : query.Where(p => p.ProcessState != processState);
                        }
                    }
                    break;

                case FilterCondition.Fields.Note:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessNote)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessNote));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessNote != null && p.ProcessNote.ToLower().Contains(filterValue)) :
                        query.Where(p => p.ProcessNote == null || !p.ProcessNote.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.User:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.LastActiveUser)) : query.Where(p => !string.IsNullOrWhiteSpace(p.LastActiveUser));
                    }
                    else
                    {
                        // Unlike the other text fields, the user filter uses the original Value
                        // without lower-casing and compares it to LastActiveUser without ToLower,
                        // so case folding depends on how the database collation treats Contains.
                        string userValue = filterCondition.Value ?? "";
                        query = isIncludeCondition ? query.Where(p => p.LastActiveUser != null && p.LastActiveUser.Contains(userValue)) :
                        query.Where(p => p.LastActiveUser == null || !p.LastActiveUser.Contains(userValue));
                    }
                    break;

                case FilterCondition.Fields.Priority:
                    if (isNullFilter)
                    {
                        if (!isIncludeCondition)
                        {
                            query = query.Where(p => true);
                        }
                    }
                    else
                    {
                        // Priority is an exact integer match; text that is not an integer adds no
                        // filter.
                        if (int.TryParse(filterValue, out int priorityValue))
                        {
                            query = isIncludeCondition ? query.Where(p => p.Priority == priorityValue) : query.Where(p => p.Priority != priorityValue);
                        }
                    }
                    break;

                // Order conditions carry no filter and leave the query as it is.
                case FilterCondition.Fields.Order:
                    break;
            }

            return query;
        }

        /// <summary>
        /// Applies FilterCondition using simple IQueryable operations
        /// </summary>
        private static IQueryable<StatsProcess> ApplySingleFilterConditionStats(IQueryable<StatsProcess> query, FilterCondition filterCondition)
        {
            // Statistics version of the per-field switch: same null handling, "null" keyword and
            // include or exclude logic as for Process, but over StatsProcess and with fewer
            // fields.
            if (filterCondition == null)
            {
                return query;
            }

            // Handle advanced filter features (OR conditions, string and date operations)
            if (IsAdvancedCondition(filterCondition))
            {
                return ApplyAdvancedCondition(
                    query,
                    filterCondition,
                    BuildAdvancedStatsPredicate);
            }

            // Lower-cased once here, as in the Process version, so every text comparison below
            // except User is case-insensitive.
            string filterValue = filterCondition.Value?.ToLower() ?? "";
            bool isNullFilter = filterValue.Equals("null");
            bool isIncludeCondition = filterCondition.Condition != FilterCondition.Conditions.NotEqual;

            switch (filterCondition.FieldName)
            {
                // Free-text search over the statistics columns; unlike the Process version it does
                // not try to parse the value as an ActivityState.
                case FilterCondition.Fields.All:
                    {
                        // Try to parse as integer for Process.Id filter
                        bool isNumeric = int.TryParse(filterValue, out int filterInt);

                        if (isIncludeCondition)
                        {
                            query = query.Where(p =>
                                (p.AccessLabel != null && p.AccessLabel.ToLower().Contains(filterValue)) ||
                                (p.ProcessTag1 != null && p.ProcessTag1.ToLower().Contains(filterValue)) ||
                                (p.ProcessTagDescription != null && p.ProcessTagDescription.ToLower().Contains(filterValue)) ||
                                (p.Workflow != null && p.Workflow.Name.ToLower().Contains(filterValue)) ||
                                (p.Account != null && p.Account.Name.ToLower().Contains(filterValue)) ||
                                (isNumeric && p.Id == filterInt) ||
                                (p.ProcessNote != null && p.ProcessNote.ToLower().Contains(filterValue)) ||
                                (p.LastActiveUser != null && p.LastActiveUser.ToLower().Contains(filterValue))
                            );
                        }
                        else
                        {
                            // Rows are kept only when no column matches; null columns count as
                            // non-matching.
                            query = query.Where(p =>
                                (p.AccessLabel == null || !p.AccessLabel.ToLower().Contains(filterValue)) &&
                                (p.ProcessTag1 == null || !p.ProcessTag1.ToLower().Contains(filterValue)) &&
                                (p.ProcessTagDescription == null || !p.ProcessTagDescription.ToLower().Contains(filterValue)) &&
                                (p.Workflow == null || !p.Workflow.Name.ToLower().Contains(filterValue)) &&
                                (p.Account == null || !p.Account.Name.ToLower().Contains(filterValue)) &&
                                (!isNumeric || p.Id != filterInt) &&
                                (p.ProcessNote == null || !p.ProcessNote.ToLower().Contains(filterValue)) &&
                                (p.LastActiveUser == null || !p.LastActiveUser.ToLower().Contains(filterValue))
                            );
                        }
                    }
                    break;

                case FilterCondition.Fields.ProcessId:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrEmpty(p.Id.ToString())) : query.Where(p => !string.IsNullOrEmpty(p.Id.ToString()));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.Id.ToString().ToLower().Contains(filterValue)) : query.Where(p => !p.Id.ToString().ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag1:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag1)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag1));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag1 != null && p.ProcessTag1.ToLower().Contains(filterValue)) :
                            query.Where(p => p.ProcessTag1 == null || !p.ProcessTag1.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag2:

                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag2)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag2));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag2 != null && p.ProcessTag2.ToLower().Contains(filterValue)) :
                            query.Where(p => p.ProcessTag2 == null || !p.ProcessTag2.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag3:

                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag3)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag3));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag3 != null && p.ProcessTag3.ToLower().Contains(filterValue)) :
                         query.Where(p => p.ProcessTag3 == null || !p.ProcessTag3.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag4:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag4)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag4));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag4 != null && p.ProcessTag4.ToLower().Contains(filterValue)) :
                        query.Where(p => p.ProcessTag4 == null || !p.ProcessTag4.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTag5:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTag5)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTag5));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTag5 != null && p.ProcessTag5.ToLower().Contains(filterValue)) :
                        query.Where(p => p.ProcessTag5 == null || !p.ProcessTag5.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.ProcessTagDesc:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessTagDescription)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessTagDescription));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessTagDescription != null && p.ProcessTagDescription.ToLower().Contains(filterValue)) :
                        query.Where(p => p.ProcessTagDescription == null || !p.ProcessTagDescription.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.AccessLabel:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.AccessLabel)) : query.Where(p => !string.IsNullOrWhiteSpace(p.AccessLabel));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.AccessLabel != null && p.AccessLabel.ToLower().Contains(filterValue)) :
                        query.Where(p => p.AccessLabel == null || !p.AccessLabel.ToLower().Contains(filterValue));
                    }
                    break;

                // Null Account or blank Name counts as missing, mirroring the Process version.
                case FilterCondition.Fields.Account:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => p.Account == null || string.IsNullOrWhiteSpace(p.Account.Name)) :
                            query.Where(p => p.Account != null && !string.IsNullOrWhiteSpace(p.Account.Name));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.Account != null && p.Account.Name.ToLower().Contains(filterValue)) :
                            query.Where(p => p.Account == null || !p.Account.Name.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.Workflow:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => p.Workflow == null || string.IsNullOrWhiteSpace(p.Workflow.Name)) :
                            query.Where(p => p.Workflow != null && !string.IsNullOrWhiteSpace(p.Workflow.Name));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.Workflow != null && p.Workflow.Name.ToLower().Contains(filterValue)) :
                            query.Where(p => p.Workflow == null || !p.Workflow.Name.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.Note:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.ProcessNote)) : query.Where(p => !string.IsNullOrWhiteSpace(p.ProcessNote));
                    }
                    else
                    {
                        query = isIncludeCondition ? query.Where(p => p.ProcessNote != null && p.ProcessNote.ToLower().Contains(filterValue)) :
                        query.Where(p => p.ProcessNote == null || !p.ProcessNote.ToLower().Contains(filterValue));
                    }
                    break;

                case FilterCondition.Fields.User:
                    if (isNullFilter)
                    {
                        query = isIncludeCondition ? query.Where(p => string.IsNullOrWhiteSpace(p.LastActiveUser)) : query.Where(p => !string.IsNullOrWhiteSpace(p.LastActiveUser));
                    }
                    else
                    {
                        // The raw, non-lowered Value is used here too, so this comparison is not
                        // case-folded in code.
                        string userValue = filterCondition.Value ?? "";
                        query = isIncludeCondition ? query.Where(p => p.LastActiveUser != null && p.LastActiveUser.Contains(userValue)) :
                        query.Where(p => p.LastActiveUser == null || !p.LastActiveUser.Contains(userValue));
                    }
                    break;

                // Order is a no-op for statistics as well.
                case FilterCondition.Fields.Order:
                    break;
            }

            return query;
        }

        /// <summary>
        /// Applies a single filter condition to a process query.
        /// </summary>
        /// <param name="query">The process query to filter</param>
        /// <param name="condition">A single filter condition to apply.</param>
        /// <returns>Filtered process query</returns>
        public static IQueryable<Process> ApplyConditionToQuery(
            IQueryable<Process> query,
            FilterCondition condition)
        {
            // Runs one condition through the same path used in the overview query, without claims
            // scoping and without reading OverviewState, so any scoping the caller needs must
            // already be on the query passed in.
            return ApplySingleFilterCondition(query, condition);
        }

        // ==================== PREDICATE BUILDER HELPERS ====================

        private static bool IsAdvancedCondition(FilterCondition filterCondition)
        {
            // A condition is advanced if it carries an OrCondition, targets DateCreated, or uses
            // Contains, StartsWith, EndsWith, GreaterOrEqual or LessOrEqual. Plain Equal and
            // NotEqual on other fields, with no OrCondition, take the switch path instead.
            return filterCondition.OrCondition != null
                || filterCondition.FieldName == FilterCondition.Fields.DateCreated
                || filterCondition.Condition == FilterCondition.Conditions.Contains
                || filterCondition.Condition == FilterCondition.Conditions.StartsWith
                || filterCondition.Condition == FilterCondition.Conditions.EndsWith
                || filterCondition.Condition == FilterCondition.Conditions.GreaterOrEqual
                || filterCondition.Condition == FilterCondition.Conditions.LessOrEqual;
        }

        /// <summary>
        /// Builds the predicate for the condition and, when OrCondition is set, for that nested
        /// condition too, then joins them with OR. Shared by both entity types through the
        /// predicateBuilder argument.
        /// </summary>
        private static IQueryable<T> ApplyAdvancedCondition<T>(
            IQueryable<T> query,
            FilterCondition filterCondition,
            Func<FilterCondition, Expression<Func<T, bool>>> predicateBuilder)
        {
            // The builder may return null, for example for a blank value or a field or comparison
            // it does not support; a null predicate contributes nothing to the result.
            var predicate = predicateBuilder(filterCondition);

            // Only one level of OrCondition is read here; the nested condition is passed to the
            // builder on its own, which does not look at its OrCondition.
            if (filterCondition.OrCondition != null)
            {
                var orPredicate = predicateBuilder(filterCondition.OrCondition);
                if (predicate == null)
                {
                    predicate = orPredicate;
                }
                else if (orPredicate != null)
                {
                    // Both sides are present, so the row must satisfy either one: Tag1 Contains
                    // "ab" OR Note StartsWith "x" keeps rows matching either test.
                    predicate = FilterPredicateBuilder.OrElse(predicate, orPredicate);
                }
            }

            // When neither side produced a predicate the query is returned unchanged, so an
            // unsupported advanced condition widens nothing and narrows nothing.
            return predicate != null ? query.Where(predicate) : query;
        }

        /// <summary>
        /// Maps an advanced condition on Process to a predicate expression, or null when it cannot
        /// express one.
        /// </summary>
        private static Expression<Func<Process, bool>> BuildAdvancedProcessPredicate(FilterCondition fc)
        {
            // A blank or whitespace value gives no predicate, so an advanced condition with an
            // empty value is ignored rather than matching everything or nothing.
            if (fc == null || string.IsNullOrWhiteSpace(fc.Value))
            {
                return null;
            }

            // DateCreated compares against StartProcessTime.
            if (fc.FieldName == FilterCondition.Fields.DateCreated)
            {
                return BuildDatePredicate<Process>(p => p.StartProcessTime, fc);
            }

            // Only text fields have a selector; fields such as ActivityState, ProcessState,
            // Priority, ProcessIds and All map to null, which leads to no predicate.
            Expression<Func<Process, string>> selector = fc.FieldName switch
            {
                FilterCondition.Fields.ProcessId => p => p.Id.ToString(),
                FilterCondition.Fields.ProcessTag1 => p => p.ProcessTag1,
                FilterCondition.Fields.ProcessTag2 => p => p.ProcessTag2,
                FilterCondition.Fields.ProcessTag3 => p => p.ProcessTag3,
                FilterCondition.Fields.ProcessTag4 => p => p.ProcessTag4,
                FilterCondition.Fields.ProcessTag5 => p => p.ProcessTag5,
                FilterCondition.Fields.ProcessTagDesc => p => p.ProcessTagDescription,
                FilterCondition.Fields.Note => p => p.ProcessNote,
                FilterCondition.Fields.Account => p => p.Account.Name,
                FilterCondition.Fields.Workflow => p => p.Workflow.Name,
                FilterCondition.Fields.AccessLabel => p => p.AccessLabel,
                FilterCondition.Fields.User => p => p.LastActiveUser,
                _ => null
            };

            // Case normalization is requested for every field except User, in line with the simple
            // path, where User is the one text field not lower-cased.
            return BuildStringPredicate(selector, fc, normalizeCase: fc.FieldName != FilterCondition.Fields.User);
        }

        /// <summary>
        /// Mirror of BuildAdvancedProcessPredicate for StatsProcess with the same field map and the
        /// same null results; the two must be changed together to keep overview and statistics
        /// filtering aligned.
        /// </summary>
        private static Expression<Func<StatsProcess, bool>> BuildAdvancedStatsPredicate(FilterCondition fc)
        {
            if (fc == null || string.IsNullOrWhiteSpace(fc.Value))
            {
                return null;
            }

            if (fc.FieldName == FilterCondition.Fields.DateCreated)
            {
                return BuildDatePredicate<StatsProcess>(p => p.StartProcessTime, fc);
            }

            // Fields not listed here map to null and produce no predicate, as in the Process
            // version.
            Expression<Func<StatsProcess, string>> selector = fc.FieldName switch
            {
                FilterCondition.Fields.ProcessId => p => p.Id.ToString(),
                FilterCondition.Fields.ProcessTag1 => p => p.ProcessTag1,
                FilterCondition.Fields.ProcessTag2 => p => p.ProcessTag2,
                FilterCondition.Fields.ProcessTag3 => p => p.ProcessTag3,
                FilterCondition.Fields.ProcessTag4 => p => p.ProcessTag4,
                FilterCondition.Fields.ProcessTag5 => p => p.ProcessTag5,
                FilterCondition.Fields.ProcessTagDesc => p => p.ProcessTagDescription,
                FilterCondition.Fields.Note => p => p.ProcessNote,
                FilterCondition.Fields.Account => p => p.Account.Name,
                FilterCondition.Fields.Workflow => p => p.Workflow.Name,
                FilterCondition.Fields.AccessLabel => p => p.AccessLabel,
                FilterCondition.Fields.User => p => p.LastActiveUser,
                _ => null
            };

            return BuildStringPredicate(selector, fc, normalizeCase: fc.FieldName != FilterCondition.Fields.User);
        }

        /// <summary>
        /// Turns a string selector and a condition into a predicate by delegating to
        /// FilterPredicateBuilder.StringCondition, passing the raw Value and the normalizeCase
        /// flag.
        /// </summary>
        private static Expression<Func<T, bool>> BuildStringPredicate<T>(
            Expression<Func<T, string>> selector,
            FilterCondition fc,
            bool normalizeCase = true)
        {
            // A null selector means the field has no text mapping; returning null lets
            // ApplyAdvancedCondition skip it.
            if (selector == null)
            {
                return null;
            }

            // Only Equal, Contains, StartsWith and EndsWith are supported on text. NotEqual,
            // GreaterOrEqual and LessOrEqual yield null, so a NotEqual text condition that reaches
            // this path through an OrCondition contributes nothing on its own side.
            if (!(fc.Condition == FilterCondition.Conditions.Equal
                || fc.Condition == FilterCondition.Conditions.Contains
                || fc.Condition == FilterCondition.Conditions.StartsWith
                || fc.Condition == FilterCondition.Conditions.EndsWith))
            {
                return null;
            }

            // The unlowered Value is passed on; the flag is the only case-related input given to
            // the helper.
            return FilterPredicateBuilder.StringCondition(selector, fc.Condition, fc.Value, normalizeCase);
        }

        /// <summary>
        /// Builds a date comparison on a nullable DateTime column for GreaterOrEqual or
        /// LessOrEqual.
        /// </summary>
        private static Expression<Func<T, bool>> BuildDatePredicate<T>(
            Expression<Func<T, DateTime?>> selector,
            FilterCondition fc)
        {
            // Equal and NotEqual on DateCreated yield no predicate; only GreaterOrEqual and
            // LessOrEqual filter by date.
            if (!(fc.Condition == FilterCondition.Conditions.GreaterOrEqual || fc.Condition == FilterCondition.Conditions.LessOrEqual))
            {
                return null;
            }

            // The value is parsed with the invariant culture and RoundtripKind, so text carrying a
            // Z or an offset keeps its UTC or local kind. Text that does not parse gives no
            // predicate, and the date filter is dropped rather than failing.
            if (!DateTime.TryParse(fc.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var target))
            {
                return null;
            }

            // The comparison itself, including how a null StartProcessTime is treated, is left to
            // FilterPredicateBuilder.DateCondition.
            return FilterPredicateBuilder.DateCondition(selector, fc.Condition, target);
        }
    }
}
