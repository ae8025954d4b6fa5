/*
 * Records a manual batch upload in the database as a three-step lifecycle that callers drive in
 * order. LogStartImportBatch checks the user's claims and the account/workflow pairing, then adds
 * an imported-object row, a suspended process in UserImportPending state and one Upload step.
 * CommitProcess then marks that process Ready and queues its next activity. CancelBatch instead
 * deletes it while it is still pending. Each method opens its own context from the factory, so
 * entities are never shared between calls, and the BaseDocumentProcess passed in carries the
 * process id between them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// Holds no state between calls beyond the injected factory and logger.
    /// </summary>
    public class UploadBatchService
    {
        private readonly IDbContextFactory<SqlDbContext> _factory;
        private readonly ILogger _logger;
        public UploadBatchService(IDbContextFactory<SqlDbContext> factory, ILogger<SecurityService> logger)
        {
            _factory = factory;
            _logger = logger;
        }

        /// <summary>
        /// Returns true when the batch is recorded, and false only on a concurrency conflict. Every
        /// other failure, including the authorization and validation throws below, is caught by the
        /// last handler and rethrown as UpdateDbException.
        /// </summary>
        public async Task<bool> LogStartImportBatch(Core.Settings.BaseDocumentProcess docProcess, Guid token, int accountId, int? flowId, ClaimsGroup cg)
        {
            try
            {
                using var context = _factory.CreateDbContext();
                var info = docProcess.Info;

                // The claims must allow the workflow, the account and the ImportBatch module for
                // that workflow, or the upload is refused.
                if (!cg.HasWorkflow(flowId) || !cg.HasAccount(accountId) || !cg.HasModule(Modules.ImportBatch, flowId))
                    throw new UnauthorizedAccessException();

                // SingleAsync throws when no account has this id, so a missing account ends up as
                // UpdateDbException.
                Accounts account = await context.Accounts.Include(p => p.Project)
                                                         .SingleAsync(p => p.Id == accountId);
                Projects project = account.Project;

                Workflows? flow = await context.Workflows.Include(p => p.Project)
                                                         .SingleOrDefaultAsync(p => p.Id == flowId);
                // A null flowId finds no row, so a workflow is required here even though the
                // parameter is nullable. A null AccountGuids list counts as not containing the
                // account.
                if (flow == null || !flow.IsActive || !flow.IsApiVisible || !(flow.AccountGuids?.Contains(account.AccountGuid.ToString()) ?? false))
                    throw new InvalidOperationException("Selected workflow is no longer available for import");


                if (project.Id != flow.Project.Id)
                    throw new Exception("Specified account and workflow must belong to the same project");

                docProcess.AccountSettingsId = account.AccountGuid;
                docProcess.WorkflowId = flow.ObjectGuid;

                // Finds or creates one placeholder service row, marked by an empty server guid and
                // index -1, that all manual imports point at. FirstOrDefault tolerates duplicate
                // rows. The row is saved at once so its generated Id can be used below.
                Brateria.Enterprise.Common.Structures.Services service = await context.Services.Where(p => p.ServerGuid == Guid.Empty && p.ServiceIndex == -1).FirstOrDefaultAsync();
                if (service == null)
                {
                    service = new Brateria.Enterprise.Common.Structures.Services();
                    service.ActivatedProject = null;
                    service.HostName = "ManualImport";
                    service.DisplayName = "ManualImport";
                    service.ServiceIndex = -1;
                    service.ServerGuid = Guid.Empty;
                    context.Services.Add(service);
                    await context.SaveChangesAsync();
                }

                // The working folder is the project's WorkingFolder plus "API", with the token
                // string as the batch folder name. The folder properties read next are taken from
                // docProcess after this call.
                var tempFolder = Path.Combine(project.WorkingFolder, "API");
                docProcess.GenerateWorkingFolder(tempFolder, token.ToString(), "0");
                var jsonFile = Path.Combine(docProcess.ApiImportFolder, "batch.json");

                ImportedObject importedObject = new ImportedObject
                {
                    Name = docProcess.AccountTempFolder,
                    DateLastModified = info.DateCreated,
                    DateReceived = info.DateCreated,
                    LastAccessed = DateTime.Now,
                    ActiveServiceId = service.Id,
                    ObjectType = ImportObjectTypes.File,
                };
                context.ImportedObjects.Add(importedObject);
                // Saves the imported object before the process that references it is added.
                context.SaveChanges();

                // The executing assembly's file version is stamped on the process as Version.
                var currentAssembly = Assembly.GetExecutingAssembly();
                var currentFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(currentAssembly.Location);

                // Suspended plus UserImportPending is the exact state that CancelBatch requires
                // before it will delete the process.
                Process process = new Process
                {
                    ProjectId = project.Id,
                    AccountId = account.Id,
                    WorkflowId = flowId,
                    InitProcessAction = docProcess.InitProcessAction,
                    ImportedObject = importedObject,
                    StartDownloadTime = docProcess.StartDownloadTime,
                    StartProcessTime = docProcess.StartProcessTime,
                    LastUpdateTime = DateTime.Now,
                    ServerId = service.Id,
                    LicenseCount = 0,
                    AdvLicenseCount = 0,
                    Version = currentFileVersionInfo.FileVersion,
                    CreationUserId = cg.User.Id,
                    Priority = 5,
                    ExternalProcessObjectPath = jsonFile,
                    ActivityState = ActivityStates.Suspended,
                    ProcessState = ProcessStates.UserImportPending,
                    ProcessTag1 = docProcess.ProcessTag1,
                    ProcessTag2 = docProcess.ProcessTag2,
                    ProcessTag3 = docProcess.ProcessTag3,
                    ProcessTag4 = docProcess.ProcessTag4,
                    ProcessTag5 = docProcess.ProcessTag5,
                    ProcessTagDescription = docProcess.ProcessTagDescription,
                    LastActiveUser = cg.UserDisplayName,
                };
                context.Processes.Add(process);
                await context.SaveChangesAsync();

                // These changes to the still-tracked imported object are written by the final
                // SaveChangesAsync, not by the save just above.
                importedObject.ActiveServiceId = null;
                importedObject.LastAccessed = null;
                docProcess.EntityProcess = process;
                docProcess.ImportedObjectId = importedObject.Id;

                // Reloads the process by docProcess.ProcessId, which is read only after
                // EntityProcess has been assigned on the line above.
                Process storedProcess = await context.Processes.SingleAsync(p => p.Id == docProcess.ProcessId);
                // Start and end counts are equal because no documents have been processed yet.
                // CommitProcess later overwrites both with the number of Info children.
                var step = new ProcessStep
                {
                    DocCountStart = docProcess.AllExportDocumentsAll.Count(),
                    DocCountEnd = docProcess.AllExportDocumentsAll.Count(),
                    DocCountErrStart = docProcess.AllExportDocumentsError.Count(),
                    DocCountErrEnd = docProcess.AllExportDocumentsError.Count(),
                    ActivityName = "Upload",
                    ActivityId = new Guid("22222222-2222-2222-2222-222222222222"),
                    StartProcessTime = DateTime.Now,
                    State = ActivityStates.Suspended,
                    User = cg.UserDisplayName,
                    ObjectPath = jsonFile,
                    Process = process
                };
                storedProcess.ProcessSteps.Add(step);

                await context.SaveChangesAsync();


                return true;
            }
            catch (DbUpdateConcurrencyException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Joins the outer message with the full text of each nested inner exception. For
                // example, an outer "A" wrapping inner exception B gives "A\n\rInnerException: "
                // followed by B.ToString().
                string messages = ex.Message;
                while (ex.InnerException != null)
                {
                    messages += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(messages);
            }
        }

        /// <summary>
        /// Returns the process id on success and 0 on a concurrency conflict. It loads the process
        /// and its related rows by docProcess.ProcessId, so it only works after LogStartImportBatch
        /// has saved that process.
        /// </summary>
        public async Task<int> CommitProcess(Core.Settings.BaseDocumentProcess docProcess, ClaimsGroup cg)
        {
            try
            {
                using var context = _factory.CreateDbContext();

                Process process = await context.Processes
                                                .Include(p => p.ProcessSteps)
                                                .Include(p => p.Account)
                                                .Include(p => p.Workflow)
                                                .Include(p => p.Service)
                                                .Include(p => p.ImportedObject)
                                                .Include(p => p.Project)
                                                .SingleAsync(p => p.Id == docProcess.ProcessId);
                // Clearing ServerId and LastUpdateTime detaches the process from the manual-import
                // service row that was set at start.
                process.ActivityState = ActivityStates.Ready;
                process.EndDownloadTime = DateTime.Now;
                process.EndProcessTime = DateTime.Now;
                process.LastUpdateTime = null;
                process.ServerId = null;
                // The next activity depends only on whether the process has a workflow. Without
                // one it goes to RuleMatching with RuleMatchPending; with one it goes to
                // StartProcess with UnfinishedImport.
                if (process.WorkflowId == null)
                {
                    process.ProcessState = ProcessStates.RuleMatchPending;
                    process.NextActivityId = new Guid("11111111-1111-1111-1111-111111111111");
                    process.NextActivityName = "RuleMatching";
                }
                else
                {
                    process.ProcessState = ProcessStates.UnfinishedImport;
                    process.NextActivityId = new Guid("33333333-3333-3333-3333-333333333333");
                    process.NextActivityName = "StartProcess";
                }

                docProcess.EntityProcess = process; // Ensure the full doc process is up to date
                // Expects exactly one step. More than one makes SingleOrDefault throw, and none
                // leaves step null so the next line throws; either case is rethrown as
                // UpdateDbException.
                ProcessStep step = process.ProcessSteps.SingleOrDefault()!;
                // For example, an Info with 12 children sets both counts to 12.
                step.DocCountStart = docProcess.Info.Children.Count;
                step.DocCountEnd = docProcess.Info.Children.Count;
                step.State = ActivityStates.Completed;
                step.EndProcessTime = DateTime.Now;

                await context.SaveChangesAsync();
                return process.Id;
            }
            catch (DbUpdateConcurrencyException)
            {
                // Concurrency problem - someone has updated the DB and our data is now invalidated
                return 0;
            }
            catch (Exception ex)
            {
                string messages = ex.Message;
                while (ex.InnerException != null)
                {
                    messages += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(messages);
            }
        }


        /// <summary>
        /// Returns true after deleting the process and its imported object, and false on a
        /// concurrency conflict.
        /// </summary>
        public async Task<bool> CancelBatch(Core.Settings.BaseDocumentProcess docProcess, ClaimsGroup cg)
        {
            try
            {
                using var context = _factory.CreateDbContext();

                // The filter matches only a process still in the state that LogStartImportBatch
                // gave it. Once CommitProcess has run, no row matches, SingleAsync throws, and the
                // caller gets UpdateDbException rather than false.
                var process = await context.Processes
                                            .Include(p => p.ProcessSteps)
                                            .Include(p => p.ImportedObject)
                                            .Where(p => p.Id == docProcess.ProcessId
                                                      && p.ActivityState == ActivityStates.Suspended
                                                      && p.ProcessState == ProcessStates.UserImportPending)
                                            .SingleAsync();

                // The process and its imported object are both removed in one SaveChangesAsync.
                context.Processes.Remove(process);
                context.ImportedObjects.Remove(process.ImportedObject);

                await context.SaveChangesAsync();

                return true;
            }
            catch (DbUpdateConcurrencyException)
            {
                return false;
            }
            catch (Exception ex)
            {
                string messages = ex.Message;
                while (ex.InnerException != null)
                {
                    messages += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(messages);
            }
        }
    }
}
