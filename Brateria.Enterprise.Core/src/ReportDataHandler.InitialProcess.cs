/*
 * Records the start of an import in the database and keeps a per-file index of extracted metadata.
 * LogInitialObjectFast inserts a bare ImportedObject row and returns its Id. LogInitialProcess
 * finds or creates the Process row for that object, resolving project, account, workflow and
 * execution container first, then adds attachment rows. LogExtFileIndex and UpdateExtFileIndex
 * read and then write the ExtInfoFile row for the same path, applying opposite folder-alias
 * mappings on the way out and in. Each method opens and disposes its own context from
 * GetDbContext, and most failures are rethrown as UpdateDbException with the inner exception chain
 * appended.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.DossierManager;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using Process = Brateria.Enterprise.Common.Structures.Process;

namespace Brateria.Enterprise.Core;

public partial class ReportDataHandler
{
    /// <summary>
    /// Returns (true, new row Id) on success, (false, 0) if building the entity throws, and (false,
    /// -2) on a concurrency conflict during save. The Id is only filled in after SaveChanges, so it
    /// must not be read earlier.
    /// </summary>
    public (bool, int) LogInitialObjectFast(DataBaseSettings dbSettings, IImportInfo importInfo)
    {
        var info = importInfo as ImportInfo;
        try
        {
            using var context = GetDbContext(dbSettings);

            // Declared outside the inner try so the Id can be read after SaveChanges.
            ImportedObject importedObject = null;
            try
            {
                // From and Subject are stored only when the matching DataBaseSettings flag is set;
                // otherwise they are null.
                importedObject = new ImportedObject()
                {
                    Name = info.MessageID,
                    UniqueUri = info.UniqueUri,
                    From = dbSettings.IsStoreInfoFrom
                        ? info.From
                        : null,
                    Subject = dbSettings.IsStoreInfoSubject
                        ? info.Subject
                        : null,
                    To = info.To,
                    Size = info.Size,
                    UserName = info.User,
                    ParentFolder = info.ParentMailFolder,
                    ObjectType = info.ObjectType,
                    LastAccessed = DateTime.Now,
                    ActiveServiceId = Global.ActiveServiceId
                };
                // A default DateTime (0001-01-01) means "not set", so the column is left null
                // instead of storing that sentinel.
                if (!info.DateReceived.Equals(new DateTime()))
                {
                    importedObject.DateReceived = info.DateReceived;
                }
                if (!info.DateModified.Equals(new DateTime()))
                {
                    importedObject.DateLastModified = info.DateCreated;
                }
                context.ImportedObjects.Add(importedObject);
            }
            catch (Exception)
            {
                // Errors while building the entity, such as a null info from a failed cast, give
                // (false, 0) instead of an exception.
                return (false, 0);
            }

            context.SaveChanges();

            return (true, importedObject.Id);
        }
        catch (DbUpdateConcurrencyException)
        {
            // -2 lets callers tell a concurrency conflict apart from the (false, 0) build failure.
            return (false, -2);
        }
        catch (Exception err)
        {
            // Flattens the whole InnerException chain into one message, so the cause is kept after
            // wrapping in UpdateDbException.
            var msg = err.Message;
            while (err.InnerException != null)
            {
                msg += "\n\rInnerException: " + err.InnerException;
                err = err.InnerException;
            }

            throw new UpdateDbException(msg);
        }
    }

    /// <summary>
    /// Always returns true; failures surface as exceptions. With isFastMode the ImportedObject
    /// lookup and attachment logging are skipped and the process is linked through
    /// docProcess.ImportedObjectId, so that id must already point at an existing row.
    /// </summary>
    public bool LogInitialProcess(DataBaseSettings dbSettings, IImportInfo importInfo,
        BaseDocumentProcess docProcess, bool isRuleMatchPending, bool isFastMode = false)
    {
        var mi = importInfo as ImportInfo;
        using var context = GetDbContext(dbSettings);
        var mailAccount = docProcess.AccountSettings;

        ImportedObject importedObject = null;
        int projectId;
        int accountId;

        if (!isFastMode)
        {
            // Each lookup uses First, so a missing ImportedObject throws
            // InvalidOperationException, which is not caught here.
            switch (mi.ObjectType)
            {
                case ImportObjectTypes.Ews:
                case ImportObjectTypes.Attachment:
                case ImportObjectTypes.Pst:
                    importedObject = context.ImportedObjects.Where(p => p.Name.Equals(mi.MessageID) &&
                                                                        p.ObjectType == mi.ObjectType)
                        .OrderBy(p => p.Name)
                        .First();
                    break;

                case ImportObjectTypes.File:
                case ImportObjectTypes.Gz:
                case ImportObjectTypes.FileMsg:
                case ImportObjectTypes.Folder:
                    // Files and folders are keyed by full path: the file path when present,
                    // otherwise the folder path.
                    var fileName = (string.IsNullOrEmpty(mi.FileNameFull)
                        ? mi.FolderNameFull
                        : mi.FileNameFull).ToLower();
                    // The stored name keeps its case; both sides are lowercased, so the match
                    // does not rest on a case-insensitive collation (PostgreSQL compares exactly).
                    importedObject = context.ImportedObjects.Where(p => p.Name.ToLower().Equals(fileName) &&
                                                                        p.ObjectType == mi.ObjectType &&
                                                                        (p.DateReceived == mi.DateReceived ||
                                                                         (p.DateReceived == null &&
                                                                          p.DateLastModified == mi.DateCreated)))
                        .OrderBy(p => p.Name)
                        .First();
                    break;

                case ImportObjectTypes.Ftp:
                    importedObject = context.ImportedObjects.Where(p => p.Name.Equals(mi.MessageID) &&
                                                                        p.ObjectType == mi.ObjectType)
                        .OrderBy(p => p.Name)
                        .First();
                    break;

                case ImportObjectTypes.FileGroup:
                    // File groups are found by the id already stored on docProcess instead of by
                    // name.
                    importedObject = context.ImportedObjects.Where(p => p.Id == docProcess.ImportedObjectId)
                        .OrderBy(p => p.Name)
                        .First();
                    break;

                case ImportObjectTypes.PstObject:
                    // PST objects are keyed by the PST file path, not the message id.
                    importedObject = context.ImportedObjects.Where(p => p.Name.Equals(mi.PstFileNameFull) &&
                                                                        p.ObjectType == mi.ObjectType)
                        .OrderBy(p => p.Name)
                        .First();
                    break;

                default:
                    // Any type not listed above ends the call here, before any row is written.
                    throw new Exception("Unhandled import object type: " + mi.ObjectType);
            }
        }

        // Single requires exactly one project with the loaded configuration GUID; zero or several
        // rows throw.
        projectId = context.Projects.Where(p => p.ProjectGuid.Equals(Global.LoadedConfigId))
            .Select(p => p.Id).Single();

        // A missing mailbox user becomes "", which then matches only accounts whose stored mailbox
        // is blank.
        var mailAccountMailbox = (docProcess.CurrentMailAccountUser?.MailboxFilled ?? "")
            .ToLower();

        var hostName = mailAccount.HostName.ToLower();

        // First tries the real host name, compared case-insensitively. SingleOrDefault yields 0
        // when nothing matches, which triggers the alias lookup below.
        accountId = context.Accounts
            .OrderBy(p => p.AccountHost)
                .Where(
                    p => p.AccountHost.ToLower() == hostName && p.AccountGuid == mailAccount.Id &&
                         ((string.IsNullOrWhiteSpace(p.AccountMailbox) &&
                           string.IsNullOrWhiteSpace(mailAccountMailbox)) ||
                          p.AccountMailbox.ToLower() == mailAccountMailbox))
            .Select(p => p.Id)
            .SingleOrDefault();

        if (accountId == 0)
        {
            // Fallback on HostNameAlias. Single throws if this also finds no account or finds
            // several.
            accountId = context.Accounts
                .OrderBy(p => p.AccountHost)
                .Where(
                    p => p.AccountHost == mailAccount.HostNameAlias && p.AccountGuid == mailAccount.Id
                                                                    && ((string.IsNullOrWhiteSpace(p.AccountMailbox) &&
                                                                         string.IsNullOrWhiteSpace(mailAccountMailbox)) ||
                                                                        p.AccountMailbox.ToLower() == mailAccountMailbox))
                .Select(p => p.Id)
                .Single();
        }

        Workflows workflow = null;
        // A workflow is attached only when the selected container's activity type is Workflow.
        if (mailAccount.SelectedExecutionContainer?.ActivityType == ActivityTypes.Workflow)
        {
            workflow = context.Workflows.Where(p =>
                    p.ObjectGuid == mailAccount.SelectedExecutionContainer.ActivitySettingsId)
                .OrderBy(p => p.ObjectGuid)
                .First();
        }

        ExecutionContainers executionContainer = null;
        if (mailAccount.SelectedExecutionContainer != null)
        {
            executionContainer = context.ExecutionContainers.Where(p =>
                    p.ContainerGuid == mailAccount.SelectedExecutionContainer.Id)
                .OrderBy(p => p.ContainerGuid)
                .First();
        }

        // The file version of the running assembly is stored on the process row.
        var assembly = Assembly.GetExecutingAssembly();
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

        Process process = null;
        var isNewProcess = false;
        // An existing process is reloaded only when it has an id and no rule match is pending; a
        // pending rule match always creates a new Process row.
        if (!isRuleMatchPending && docProcess.ProcessId != 0)
        {
            process = context.Processes.Single(p => p.Id == docProcess.ProcessId);
        }
        else
        {
            process = new Process();
            isNewProcess = true;
        }

        // For example, rules "R1" and container "Main" give "R1 >> Main"; if both are null the
        // result is " >> ".
        process.MatchedRules = docProcess.Info?.RulesString + " >> " + executionContainer?.Name;
        process.ExecutionContainer = executionContainer;
        process.Workflow = workflow;
        process.ProjectId = projectId;
        process.InitProcessAction = docProcess.InitProcessAction;
        // Notes longer than 1000 characters are truncated before storing.
        process.ProcessNote = docProcess.InitProcessNote == null || docProcess.InitProcessNote.Length <= 1000
            ? docProcess.InitProcessNote
            : docProcess.InitProcessNote?.Substring(0, 999);
        process.StartDownloadTime = docProcess.StartDownloadTime;
        process.StartProcessTime = docProcess.StartProcessTime;
        // An unset (default) end time is replaced by the current time, so the row never holds the
        // 0001-01-01 sentinel.
        process.EndDownloadTime = docProcess.EndDownloadTime.Equals(new DateTime())
            ? DateTime.Now
            : docProcess.EndDownloadTime;
        process.EndProcessTime = docProcess.EndProcessTime.Equals(new DateTime())
            ? DateTime.Now
            : docProcess.EndProcessTime;
        process.LastUpdateTime = DateTime.Now;
        process.AccountId = accountId;
        process.ServerId = Global.ActiveServiceId;
        process.SrcMailFolder = mi.ParentMailFolder;
        process.ProcMailFolder = docProcess.ProcessingMailFolder;
        process.LicenseCount = docProcess.DocLicenseCount;
        process.AdvLicenseCount = docProcess.AdvLicenseCount;
        process.PageLicenseCount = docProcess.AnoPageLicenseCount;
        process.PageCount = docProcess.PageCount;
        process.Version = fileVersionInfo.FileVersion;

        if (isFastMode)
        {
            process.ImportedObjectId = docProcess.ImportedObjectId;
        }
        else
        {
            process.ImportedObject = importedObject;
        }

        // Marks the process as waiting for rule matching, with a fixed id and the name
        // "RuleMatching" as its next activity.
        if (isRuleMatchPending)
        {
            process.ProcessState = ProcessStates.RuleMatchPending;
            process.ActivityState = ActivityStates.Processing;
            process.NextActivityId = new Guid("11111111-1111-1111-1111-111111111111");
            process.NextActivityName = "RuleMatching";
        }

        if (isNewProcess)
        {
            context.Processes.Add(process);
        }

        // Saves the process first so it gets its Id and its link to the imported object before the
        // object is changed below.
        context.SaveChanges();

        if (!isFastMode)
        {
            // Clears the claim fields set by LogInitialObjectFast (ActiveServiceId, LastAccessed)
            // on the tracked entity; the second SaveChanges persists them.
            importedObject.ActiveServiceId = null;
            importedObject.LastAccessed = null;

            // Only Regular attachments are logged. When IsStoreInfoAttachments is off only the
            // extension is kept, e.g. "a/b.pdf" becomes "ab.pdf" and is stored as ".pdf".
            foreach (var child in importInfo.Children.Where(p => p.MailAttachmentType == MailAttachmentTypes.Regular))
            {
                var importedAttachement =
                    new Attachments
                    {
                        AttachmentName = dbSettings.IsStoreInfoAttachments
                            ? RemoveInvalidPathChars(child.OriginalFileName)
                            : Path.GetExtension(RemoveInvalidPathChars(child.OriginalFileName))
                    };
                importedObject.Attachments.Add(importedAttachement);
            }

            context.SaveChanges();

            // Copies the database Id back so later steps can use the id-based (FileGroup or fast)
            // paths.
            docProcess.ImportedObjectId = importedObject.Id;
        }

        docProcess.EntityProcess = process;

        return true;
    }

    /// <summary>
    /// Returns the index row for the import's file path, creating it if absent; returns null if
    /// creation fails or on a concurrency conflict. A new row sets NeedsReindexing, and an existing
    /// row loads its stored metadata into info.
    /// </summary>
    public ExtInfoFile LogExtFileIndex(DataBaseSettings dbSettings, IImportInfo importInfo,
        BaseAccountSettings account)
    {
        var info = importInfo as ImportInfo;

        try
        {
            using var context = GetDbContext(dbSettings);
            ExtInfoFile extInfoFile = null;

            // Only File and FileMsg are indexed; any other type throws, and the outer catch
            // rethrows it as UpdateDbException.
            var filePath = info.ObjectType switch
            {
                ImportObjectTypes.File => info.FileNameFull,
                ImportObjectTypes.FileMsg => info.MessageFileNameFull,
                _ => throw new Exception("Unhandled ExtFileIndex object type: " + info.ObjectType)
            };

            if (account.HostNameAliasActive)
            {
                // With the alias active the whole path is lowercased and the host part replaced,
                // e.g. "\\SRV\d\x.doc" with host "srv" and alias "nas" gives "\\nas\d\x.doc".
                // UpdateExtFileIndex must build the same string to find the row.
                filePath = filePath.ToLower().Replace(account.HostName.ToLower(), account.HostNameAlias.ToLower());
            }

            // Exact string comparison, so the lowercasing above decides whether a stored path
            // matches.
            extInfoFile = context.ExtInfoFiles.Where(p => p.Filepath.Equals(filePath)).FirstOrDefault();
            if (extInfoFile == null)
            {
                try
                {
                    // Extension is stored lowercase without the dot, e.g. "Report.PDF" gives
                    // "pdf".
                    extInfoFile = new ExtInfoFile
                    {
                        Id = Guid.NewGuid(),
                        Filepath = filePath,
                        FileName = Path.GetFileName(filePath),
                        Extension = Path.GetExtension(filePath).ToLower().Replace(".", "")
                    };
                    context.ExtInfoFiles.Add(extInfoFile);
                    context.SaveChanges();

                    info.NeedsReindexing = true;
                    info.PropGuid = extInfoFile.Id;
                }
                catch (Exception)
                {
                    // A failed insert or save returns null here instead of being wrapped in
                    // UpdateDbException.
                    return null;
                }
            }
            else
            {
                info.PropAuthor = extInfoFile.MetaAuthor;
                info.PropTitle = extInfoFile.MetaTitle;
                info.PropDateLastSaved = extInfoFile.MetaDateLastChanged;
                info.PropDateCreated = extInfoFile.MetaDateCreated;
                info.PropLastSavedBy = extInfoFile.MetaLastSavedBy;
                info.PropGuid = extInfoFile.Id;
            }

            if (account.OrfMirrorFolderAliasActive && !string.IsNullOrWhiteSpace(extInfoFile.OrfFileName))
            {
                // Maps the stored alias back to the mirror folder, the reverse of
                // UpdateExtFileIndex. No SaveChanges follows, so only the returned object carries
                // this change.
                extInfoFile.OrfFileName = extInfoFile.OrfFileName.ToLower()
                    .Replace(account.OrfMirrorFolderAlias.ToLower(), account.OrfMirrorFolder.ToLower());
            }

            return extInfoFile;
        }
        catch (DbUpdateConcurrencyException)
        {
            return null;
        }
        catch (Exception err)
        {
            var msg = err.Message;
            while (err.InnerException != null)
            {
                msg += "\n\rInnerException: " + err.InnerException;
                err = err.InnerException;
            }

            throw new UpdateDbException(msg);
        }
    }

    /// <summary>
    /// Writes the extracted metadata, ORF file name and hash onto the row found by path. It does
    /// nothing if no row exists, and a concurrency conflict is ignored.
    /// </summary>
    public void UpdateExtFileIndex(DataBaseSettings dbSettings, IImportInfo importInfo, string orfFileName,
        string hash, BaseAccountSettings account)
    {
        var info = importInfo as ImportInfo;

        try
        {
            using var context = GetDbContext(dbSettings);
            ExtInfoFile extInfoFile = null;

            var filePath = info.ObjectType switch
            {
                ImportObjectTypes.File => info.FileNameFull,
                ImportObjectTypes.FileMsg => info.MessageFileNameFull,
                _ => throw new Exception("Unhandled ExtFileIndex object type: " + info.ObjectType)
            };

            // Unlike LogExtFileIndex, this also requires a non-blank alias before rewriting the
            // path.
            if (account.HostNameAliasActive && !string.IsNullOrWhiteSpace(account.HostNameAlias))
            {
                filePath = filePath.ToLower().Replace(account.HostName.ToLower(), account.HostNameAlias.ToLower());
            }

            if (account.OrfMirrorFolderAliasActive && !string.IsNullOrWhiteSpace(account.OrfMirrorFolderAlias) &&
                !string.IsNullOrEmpty(orfFileName))
            {
                // The mirror folder is replaced by its alias before storing, so LogExtFileIndex
                // can reverse it when reading.
                orfFileName = orfFileName.ToLower()
                    .Replace(account.OrfMirrorFolder.ToLower(), account.OrfMirrorFolderAlias.ToLower());
            }

            extInfoFile = context.ExtInfoFiles.Where(p => p.Filepath.Equals(filePath)).FirstOrDefault();
            if (extInfoFile == null)
            {
                return;
            }

            extInfoFile.MetaAuthor = info.PropAuthor;
            extInfoFile.MetaTitle = info.PropTitle;
            extInfoFile.MetaDateCreated = info.PropDateCreated;
            extInfoFile.MetaDateLastChanged = info.PropDateLastSaved;
            extInfoFile.MetaLastSavedBy = info.PropLastSavedBy;
            extInfoFile.OrfFileName = orfFileName;
            extInfoFile.Hash = hash;
            context.SaveChanges();
        }
        catch (DbUpdateConcurrencyException)
        {
        }
        catch (Exception err)
        {
            var msg = err.Message;
            while (err.InnerException != null)
            {
                msg += "\n\rInnerException: " + err.InnerException;
                err = err.InnerException;
            }

            throw new UpdateDbException(msg);
        }
    }

    /// <summary>
    /// Drops every character invalid in a file name on the current platform, e.g. "a:b?.txt"
    /// becomes "ab.txt" on Windows. An empty input gives "", and a null input throws on
    /// enumeration.
    /// </summary>
    protected string RemoveInvalidPathChars(string s)
    {
        var result = "";
        var invalidChars = Path.GetInvalidFileNameChars();

        foreach (var c in s)
        {
            if (!invalidChars.Contains(c))
            {
                result += c;
            }
        }

        return result;
    }

    public Process GetNextServiceProcess(DataBaseSettings dbSettings, List<int> accounts)
    {
        // The cast picks the balancer overload, passing no balancer.
        return GetNextServiceProcess(dbSettings, accounts, (DossierProcessBalancer)null);
    }

    /// <summary>
    /// Read-only snapshot of dossier-manager candidates from the shared service-process selection.
    /// AsNoTracking keeps the rows out of the change tracker, and TagWith adds a comment to the
    /// generated SQL.
    /// </summary>
    private static List<DossierBalanceCandidate> GetDossierBalanceCandidates(
        SqlDbContext context,
        IReadOnlyList<int> accounts,
        ProcessStates[] processStates,
        ActivityStates[] activityStates)
    {
        return GetServiceProcessSelection(context, accounts, processStates, activityStates)
            .AsNoTracking()
            .TagWith("Dossier balance snapshot")
            .Where(p => p.Process.IsDossierManagerProcess)
            .Select(p => new DossierBalanceCandidate
            {
                Id = p.Process.Id,
                ProjectId = p.Process.ProjectId!.Value,
                AccountId = p.Process.AccountId!.Value,
                Priority = p.Process.Priority,
                Tag = p.Process.ProcessTagDescription,
                Category = p.Category
            })
            .ToList();
    }

    /// <summary>
    /// Looks up this server's service row by license server id, index and type. Single throws
    /// unless exactly one row matches.
    /// </summary>
    public int GetActiveServiceId(DataBaseSettings dbSettings, string hostName, int serviceIndex, ServiceTypes serviceType)
    {
        using var context = GetDbContext(dbSettings);

        int activeServiceId = context.Services
            .Where(p => p.ServerGuid.Equals(LicenseSettings.ServerId) && p.ServiceIndex.Equals(serviceIndex) &&
                        p.ServiceType.Equals(serviceType))
            .OrderBy(p => p.ServerGuid)
            .Select(p => p.Id)
            .Single();

        return activeServiceId;
    }
}
