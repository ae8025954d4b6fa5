/*
 * Database operations for the ExtInfo, LicenseInfo, Services and Processes tables, added to the
 * shared ReportDataHandler partial class. Most methods open their own context through GetDbContext
 * and dispose it when done. GetExtInfoList and UpdateExtInfoGeneral can instead use a context
 * passed in by the caller and leave it open. Every method catches any failure and throws an
 * UpdateDbException whose message is the outer message followed by the text of each inner
 * exception in the chain. Only that text is carried forward; the original exception objects are
 * not attached.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using static Brateria.Enterprise.Core.Settings.LicenseSettings;

namespace Brateria.Enterprise.Core;

public partial class ReportDataHandler
{
    /// <summary>
    ///     Add the complete ext info list to the database
    /// </summary>
    public void StoreExtInfoList(CoreSettings settings, int processId, List<ExtInfo> extInfoList)
    {
        try
        {
            using (var dbContext = GetDbContext(settings.DataBaseSettings))
            {
                // Collects the incoming document ids once so the delete query can test membership
                // against them.
                var incomingDocumentIds = extInfoList.Select(e => e.DocumentId).ToHashSet();

                // Matches rows of this process and also rows of other processes that share a
                // document id with the list. For example, with process 7 and documents {A, B}, a
                // process-3 row for A is deleted too.
                var existing = dbContext.ExtInfos.Where(p => p.ProcessId == processId || incomingDocumentIds.Contains(p.DocumentId));
                if (existing.Any())
                {
                    // The delete is saved on its own, before any of the new rows are added.
                    dbContext.RemoveRange(existing);
                    dbContext.SaveChanges();
                }

                foreach (var info in extInfoList)
                {
                    dbContext.ExtInfos.Add(info);
                }

                // Inserts the whole list in one save; an empty list simply leaves the matching
                // rows deleted.
                dbContext.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            // Builds the message by appending the full ToString of each inner exception, walking
            // down the chain until the innermost one.
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
    }

    /// <summary>
    ///     Update the LicenseInfo,by calculating the license sums and store these in the LIcenseInfo table.
    /// </summary>
    public List<LicenseReportAccount> UpdateLicenseInfo(DataBaseSettings dbSettings, List<LicenseInfo>? infos, int periodYear,
        int periodMonth)
    {
        try
        {
            // Stays empty when periodYear is not positive, because the account pass below is
            // skipped.
            var reportAccounts = new List<LicenseReportAccount>();

            using (var dbContext = GetDbContext(dbSettings))
            {
                if (periodYear > 0)
                {
                    // Loads the Project navigation so that accounts without a project can be
                    // detected and given zero totals.
                    var accounts = dbContext.Accounts.Include(p => p.Project);
                    foreach (var acc in accounts)
                    {
                        if (acc.Project != null)
                        {
                            // GroupBy on a constant puts all of the account's processes for that
                            // year and month into one group, so each Sum is an account total.
                            // FirstOrDefault returns null when no process matched.
                            var result = dbContext.Processes
                                .Where(a => a.AccountId == acc.Id && a.StartProcessTime.Value.Year == periodYear &&
                                            a.StartProcessTime.Value.Month == periodMonth)
                                .GroupBy(a => 0).Select(g => new LicenseReportAccount
                                {
                                    CountLicDoc = g.Sum(x => x.LicenseCount),
                                    CountLicAdv = g.Sum(x => x.AdvLicenseCount),
                                    CountLicAnoPage = g.Sum(x => x.PageLicenseCount),
                                    CountPage = g.Sum(x => x.PageCount),
                                    AccountId = acc.Id,
                                    AccountName = acc.Name,
                                    ProjectId = acc.Project.Id,
                                    ProjectName = acc.Project.Name
                                }).FirstOrDefault();
                            if (result != null)
                            {
                                reportAccounts.Add(result);
                            }
                            else
                            {
                                // An account with a project but no processes in the period still
                                // gets a row, with all counts at zero.
                                reportAccounts.Add(new LicenseReportAccount
                                {
                                    CountLicDoc = 0,
                                    CountLicAdv = 0,
                                    CountLicAnoPage = 0,
                                    CountPage = 0,
                                    AccountId = acc.Id,
                                    AccountName = acc.Name,
                                    ProjectId = acc.Project.Id,
                                    ProjectName = acc.Project.Name
                                });
                            }
                        }
                        else
                        {
                            // Accounts without a project are reported with zero counts and no
                            // project id or name.
                            reportAccounts.Add(new LicenseReportAccount
                            {
                                CountLicDoc = 0,
                                CountLicClassPage = 0,
                                CountLicAnoPage = 0,
                                CountPage = 0,
                                AccountId = acc.Id,
                                AccountName = acc.Name
                            });
                        }
                    }
                }

                //Store the licenseReport for the Account to the database
                dbContext.LicenseInfos.RemoveRange(dbContext.LicenseInfos);
                // The whole LicenseInfos table is cleared and replaced with the given list. This
                // happens even when periodYear is not positive.
                foreach (var info in infos)
                {
                    dbContext.LicenseInfos.Add(info);
                }

                // The removals and the inserts are written in a single save.
                dbContext.SaveChanges();
                return reportAccounts;
            }
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
    }

    /// <summary>
    ///     Get the extinfor file list from the database
    /// </summary>
    public List<ExtInfo> GetExtInfoList(SqlDbContext? dbContext, DataBaseSettings dbSettings, int processId,
        bool orderByDateReceived)
    {
        // Tracks the context in use so that the finally block can dispose only a context this
        // method created.
        SqlDbContext? localContext = null;
        try
        {
            if (dbContext != null)
            {
                localContext = dbContext;
            }
            else
            {
                localContext = GetDbContext(dbSettings);
            }

            if (orderByDateReceived)
            {
                // Only top-level rows are returned, those whose OrgDocumentId is null, oldest
                // DateReceived first.
                return localContext.ExtInfos.Where(p => p.ProcessId == processId && p.OrgDocumentId == null).OrderBy(p => p.DateReceived)
                    .ToList();
            }

            // Same filter with no ordering, so the row order is whatever the database returns.
            return localContext.ExtInfos.Where(p => p.ProcessId == processId && p.OrgDocumentId == null).ToList();
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
        finally
        {
            // A context supplied by the caller is left open. ToList has already materialized the
            // results, so disposing a context created here does not affect the returned list.
            if (dbContext == null)
            {
                localContext?.Dispose();
            }
        }
    }

    /// <summary>
    ///     Update page count field of Extinfo list at start of process.
    /// </summary>
    public void UpdateExtInfoPageCountInit(DataBaseSettings dbSettings, List<WorkflowDocument> docs, int processId)
    {
        try
        {
            using (var dbContext = GetDbContext(dbSettings))
            {
                // Only top-level ExtInfo rows of the process are updated.
                var downFiles = dbContext.ExtInfos.Where(p => p.OrgDocumentId == null && p.ProcessId == processId);

                foreach (var downFile in downFiles)
                {
                    // Matches by DocumentId; rows with no matching workflow document keep their
                    // current PageCount1.
                    var doc = docs.FirstOrDefault(p => p.DocumentId == downFile.DocumentId);

                    if (doc != null)
                    {
                        // Takes the page count of the document's first media entry. For example, a
                        // document whose Media[0].PageCount is 12 sets PageCount1 to 12.
                        downFile.PageCount1 = doc.Media[0].PageCount;
                    }
                }

                dbContext.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
    }


    /// <summary>
    ///     Sets the last updated state of the document if it is cleaned or ignored
    /// </summary>
    public void UpdateExtInfoGeneral(SqlDbContext? dbContext, DataBaseSettings dbSettings, List<ExtInfo> infos, int processId)
    {
        SqlDbContext? localContext = null;
        try
        {
            if (dbContext != null)
            {
                localContext = dbContext;
            }
            else
            {
                localContext = GetDbContext(dbSettings);
            }

            // Looks only at top-level rows of the process; rows that have an OrgDocumentId are
            // never changed here.
            var downFiles = localContext.ExtInfos.Where(p => p.OrgDocumentId == null && p.ProcessId == processId);
            foreach (var downFile in downFiles)
            {
                var extInfo = infos.FirstOrDefault(p => p.DocumentId == downFile.DocumentId);
                // A stored row absent from the incoming list is marked deleted, and its flags and
                // user-entered fields are cleared.
                if (extInfo == null)
                {
                    downFile.Deleted = true;
                    downFile.Clean = false;
                    downFile.Ignored = false;
                    downFile.SpecificDesc = false;
                    downFile.UserFileName = null;
                    downFile.Note = null;
                    downFile.PageCount2 = null;
                    downFile.RemovalGrounds = null;
                    downFile.ValUsers = null;
                }
                else
                {
                    // Copies only these user-editable fields. PageCount1, ProcessId and the other
                    // columns stay as stored.
                    downFile.Clean = extInfo.Clean;
                    downFile.Deleted = extInfo.Deleted;
                    downFile.Ignored = extInfo.Ignored;
                    downFile.SpecificDesc = extInfo.SpecificDesc;
                    downFile.UserFileName = extInfo.UserFileName;
                    downFile.Note = extInfo.Note;
                    downFile.PageCount2 = extInfo.PageCount2;
                    downFile.RemovalGrounds = extInfo.RemovalGrounds;
                    downFile.ValUsers = extInfo.ValUsers;
                }
            }

            // When the caller supplied the context, this save also writes any other pending
            // changes tracked on that context.
            localContext.SaveChanges();
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
        finally
        {
            if (dbContext == null)
            {
                localContext?.Dispose();
            }
        }
    }

    /// <summary>
    ///     Synchronize service
    /// </summary>
    public void SynchronizeService(CoreSettings settings, ServiceTypes serviceType)
    {
        try
        {
            using (var dbContext = GetDbContext(settings.DataBaseSettings))
            {
                // First throws if no project matches the loaded configuration id. That failure is
                // reported as an UpdateDbException.
                var project = dbContext.Projects.Where(p => p.ProjectGuid.Equals(Global.LoadedConfigId)).First();

                // The service row is keyed by server id, this resolved index and the service type.
                var serviceIndex = Global.ResolveServiceIndex(1);
                var service = dbContext.Services.Where(p =>
                        p.ServerGuid == LicenseSettings.ServerId && p.ServiceIndex == serviceIndex && p.ServiceType == serviceType)
                    .OrderBy(p => p.ServerGuid).FirstOrDefault();
                if (service == null)
                {
                    try
                    {
                        // A new row takes its addresses from the first network interface of the
                        // licensed server and records the active project and log folder.
                        service = new Services(serviceType)
                        {
                            ServerGuid = LicenseSettings.Server.ServerId,
                            HostName = LicenseSettings.Server.Name,
                            IpV4Address = LicenseSettings.Server.NetworkInterfaces[0].IpV4Address,
                            IpV6Address = LicenseSettings.Server.NetworkInterfaces[0].IpV6Address,
                            MacAddress = LicenseSettings.Server.NetworkInterfaces[0].MacAddress,
                            ServiceIndex = serviceIndex,
                            ActivatedProject = project,
                            LogFolder = settings.LoggingSettings.LogFolder,
                            LastConfigInitialized = DateTime.Now
                        };

                        dbContext.Services.Add(service);
                        dbContext.SaveChanges();
                        // Returns right after the insert; the update path below runs only for a
                        // row that already existed.
                        return;
                    }
                    catch (Exception)
                    {
                        // this can happen if at the same time in an other process it is inserted already
                        return;
                    }
                }

                // An existing row gets the current log folder and project and a fresh
                // initialization time. Its address fields are left unchanged.
                service.LogFolder = settings.LoggingSettings.LogFolder;
                service.ActivatedProject = project;
                service.LastConfigInitialized = DateTime.Now;
                // Update marks the entity as modified, so all of its columns are written, not only
                // the three set above.
                dbContext.Update(service);
                dbContext.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
    }

    /// <summary>
    ///     Synchronize service, without project
    /// </summary>
    public void SynchronizeService(DataBaseSettings dbSettings, Services newService, LicensedServer server)
    {
        try
        {
            using (var dbContext = GetDbContext(dbSettings))
            {
                // The lookup key uses the static LicenseSettings.ServerId together with the index
                // and type of newService.
                var service = dbContext.Services.Where(p =>
                        p.ServerGuid == LicenseSettings.ServerId && p.ServiceIndex == newService.ServiceIndex && p.ServiceType == newService.ServiceType)
                    .OrderBy(p => p.ServerGuid).FirstOrDefault();
                if (service == null)
                {
                    try
                    {
                        // The new row copies the server identity and the addresses of its first
                        // interface. No project, log folder or initialization time is set.
                        service = new Services(newService.ServiceType)
                        {
                            ServerGuid = server.ServerId,
                            HostName = server.Name,
                            IpV4Address = server.NetworkInterfaces[0].IpV4Address,
                            IpV6Address = server.NetworkInterfaces[0].IpV6Address,
                            MacAddress = server.NetworkInterfaces[0].MacAddress,
                            ServiceIndex = newService.ServiceIndex
                        };

                        dbContext.Services.Add(service);
                        dbContext.SaveChanges();
                        return;
                    }
                    catch (Exception)
                    {
                        // this can happen if at the same time in an other process it is inserted already
                        return;
                    }
                }

                // An existing row has only its network addresses refreshed, from the first
                // interface of the given server.
                service.IpV4Address = server.NetworkInterfaces[0].IpV4Address;
                service.IpV6Address = server.NetworkInterfaces[0].IpV6Address;
                service.MacAddress = server.NetworkInterfaces[0].MacAddress;
                dbContext.Update(service);
                dbContext.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
    }

    /// <summary>
    ///     Database is reset to the step before the current state.
    /// </summary>
    public bool RollBackToLastState(BaseDocumentProcess docProcess, DataBaseSettings dbSettings)
    {
        try
        {
            using (var dbContext = GetDbContext(dbSettings))
            {
                // A missing process raises UpdateDbException here, and the catch below wraps it
                // again with the same message.
                var process = dbContext.Processes.Where(p => p.Id == docProcess.ProcessId).FirstOrDefault() ??
                              throw new UpdateDbException($"Process {docProcess.ProcessId} cannot be found");

                // Candidates are this process's non-import steps that have a non-blank ObjectPath,
                // excluding one fixed activity id. The step with the greatest ActivityId in the
                // database's ordering is chosen.
                var lastProcessSteps = dbContext.ProcessSteps
                    .Where(p => p.Process.Id == docProcess.ProcessId && p.ActivityType != ActivityTypes.Import &&
                                !string.IsNullOrWhiteSpace(p.ObjectPath) && p.ActivityId != new Guid("22222222-2222-2222-2222-222222222222"))
                    .OrderByDescending(p => p.ActivityId).FirstOrDefault();
                // Returns false with nothing changed when no step qualifies.
                if (lastProcessSteps == null)
                {
                    return false;
                }

                // When the chosen step carries this fixed id, the process is set back to
                // StartProcess with state ImportPending instead of a workflow step.
                if (lastProcessSteps.ActivityId == new Guid("33333333-3333-3333-3333-333333333333"))
                {
                    process.NextActivityId = new Guid("33333333-3333-3333-3333-333333333333");
                    process.NextActivityName = "StartProcess";
                    process.ProcessState = ProcessStates.ImportPending;
                }
                else
                {
                    // Otherwise the process resumes at the chosen step's activity with state
                    // WorkflowPending.
                    process.NextActivityId = lastProcessSteps.ActivityId;
                    process.NextActivityName = lastProcessSteps.ActivityName;
                    process.ProcessState = ProcessStates.WorkflowPending;
                }

                // Points the process at the chosen step's stored object, marks the activity Ready
                // and clears ServerId.
                process.ExternalProcessObjectPath = lastProcessSteps.ObjectPath;
                process.ActivityState = ActivityStates.Ready;
                process.ServerId = null;

                dbContext.SaveChanges();
            }

            return true;
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
    }

    /// <summary>
    /// Deletes the process with the given id. An id that matches no row is not an error, and the
    /// save runs with nothing to write.
    /// </summary>
    public void RemoveProcess(int processId, DataBaseSettings dbSettings)
    {
        try
        {
            using (var dbContext = GetDbContext(dbSettings))
            {
                var process = dbContext.Processes.FirstOrDefault(p => p.Id == processId);
                if (process != null)
                {
                    dbContext.Processes.Remove(process);
                }

                dbContext.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            while (ex.InnerException != null)
            {
                message += "\n\rInnerException: " + ex.InnerException;
                ex = ex.InnerException;
            }

            throw new UpdateDbException(message);
        }
    }
}
