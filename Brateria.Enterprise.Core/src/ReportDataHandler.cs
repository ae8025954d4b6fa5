/*
 * Reads and updates service rows and import-tracking rows through an Entity Framework Core context
 * that is opened and disposed inside each call. Every method gets its context from GetDbContext,
 * runs one query or update keyed by Global.ActiveServiceId or by its arguments, and turns any
 * failure into a custom exception. LogInitialObject decides whether the active service may process
 * an incoming import item. It finds a matching ImportedObject using keys chosen by object type,
 * creates the row if none exists, and otherwise claims it unless a process on it is unfinished or
 * another service holds it.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.Core
{
    public partial class ReportDataHandler
    {
        /// <summary>
        /// Holds the populator given to the constructor; it stays null when the parameterless
        /// constructor is used.
        /// </summary>
        public FieldPopulator Pop { get; }

        private readonly IProgress<ProgressMessage> _progress;
        private readonly CancellationToken _ct;

        /// <summary>
        /// All arguments are optional, so a caller can pass only the populator; the default token
        /// is one that never signals cancellation.
        /// </summary>
        public ReportDataHandler(FieldPopulator pop = null, IProgress<ProgressMessage> progress = null, CancellationToken ct = default)
        {
            Pop = pop;
            _progress = progress;
            _ct = ct;
        }

        /// <summary>
        /// Leaves Pop, _progress and _ct at their type defaults: null, null and a token that never
        /// cancels.
        /// </summary>
        public ReportDataHandler() { }

        protected SqlDbContext GetDbContext(DataBaseSettings dbSettings)
        {
            return GetDbContext(dbSettings, dbSettings.ConnectionString);
        }

        /// <summary>
        /// Virtual so a subclass can supply its own context; the overload above passes the
        /// connection string taken from dbSettings.
        /// </summary>
        protected virtual SqlDbContext GetDbContext(DataBaseSettings dbSettings, string connectionString)
        {
            return new SqlDbContext(new DbContextOptions<SqlDbContext>()) { ConnString = connectionString };
        }


        /// <summary>
        /// Update the state and the log and monitor timestamps of the active service in the database
        /// </summary>
        /// <param name="dbSettings"></param>
        /// <param name="state"></param>
        public void UpdateServiceState(DataBaseSettings dbSettings, ServiceStates state)
        {
            try
            {
                using (var db = GetDbContext(dbSettings))
                {
                    // First throws when no row has the active service id; the catch below rethrows
                    // that as FailedDatabaseConnectionException, so a missing row looks the same
                    // to callers as a connection failure.
                    var serviceRow = db.Services.Where(p => p.Id == Global.ActiveServiceId).First();

                    serviceRow.State = state;
                    serviceRow.LastLogUpdated = DateTime.Now;
                    serviceRow.LastMonitorUpdated = DateTime.Now;
                    db.SaveChanges();
                }
            }
            catch (Exception e)
            {
                // Walks to the innermost exception so the message names the root cause; the outer
                // exception types and stack traces are not kept.
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                }

                throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + e.Message);

            }
        }

        /// <summary>
        /// Reads and clears IsRestartPending in one save, so a pending flag is reported once: a
        /// true return is followed by false on the next call until something sets the flag again.
        /// </summary>
        public bool UpdateServiceServiceSettingsChanged(DataBaseSettings dbSettings)
        {
            try
            {
                using (var db = GetDbContext(dbSettings))
                {
                    var serviceRow = db.Services.Where(p => p.Id == Global.ActiveServiceId).First();
                    var retval = serviceRow.IsRestartPending;

                    serviceRow.IsRestartPending = false;

                    db.SaveChanges();

                    return retval;
                }
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                }

                throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + e.Message);

            }
        }


        public Services GetActiveServiceSettings(DataBaseSettings dbSettings )
        {
            try
            {
                using (var db = GetDbContext(dbSettings))
                {
                    // The not-found exception is thrown inside the try, so it is caught below and
                    // reaches the caller as FailedDatabaseConnectionException carrying the "not
                    // found" text.
                    return db.Services.Where(p => p.Id == Global.ActiveServiceId).FirstOrDefault() ?? throw new Exception($"Service with serviceId {Global.ActiveServiceId} not found");
                }
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                }

                throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + e.Message);

            }
        }

        public List<Workflows> GetWorkflowsByProject(DataBaseSettings dbSettings, int projectId)
        {
            try
            {
                using (var db = GetDbContext(dbSettings))
                {
                    // Only active workflows are returned, filtered through the Project
                    // navigation's Id.
                    return db.Workflows.Where(p => p.Project.Id == projectId && p.IsActive == true).ToList();
                }
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                }

                throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + e.Message);
            }
        }

        public List<Services> GetAllServices(DataBaseSettings dbSettings)
        {
            try
            {
                using (var db = GetDbContext(dbSettings))
                {
                    // Include loads ActivatedProject eagerly so the navigation is filled before
                    // the context is disposed.
                    return db.Services.Select(p => p).Include(q => q.ActivatedProject).ToList();
                }
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                }

                throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + e.Message);
            }
        }

        /// <summary>
        /// Result meanings: (true, 0) means proceed because the row is new or was claimed; (false,
        /// id) gives an unfinished process; (false, -1) means another service holds the row;
        /// (false, -2) means a concurrency conflict on save; (false, 0) means building the new row
        /// failed.
        /// </summary>
        public (bool IsNew, int ProcessId) LogInitialObject(DataBaseSettings dbSettings, IImportInfo importInfo)
        {
            // The as cast yields null for other IImportInfo types; the first use of info then
            // throws, and the general catch reports that as UpdateDbException.
            var info = importInfo as ImportInfo;
            try
            {
                using (var db = GetDbContext(dbSettings))
                {
                    string fileName = null;
                    ImportedObject obj = null;

                    switch (info.ObjectType)
                    {
                        case ImportObjectTypes.Gz:
                        case ImportObjectTypes.Ftp:
                        case ImportObjectTypes.Ews:
                            // Message-based types are matched on message ID and object type only,
                            // with no date check.
                            obj = db
                                .ImportedObjects
                                .Include(p => p.Processes)
                                .Where(p => p.Name.Equals(info.MessageID) && (int)p.ObjectType == (int)info.ObjectType)
                                .OrderBy(p => p.Name)
                                .FirstOrDefault();
                            fileName = info.MessageID;
                            break;
                        case ImportObjectTypes.File:
                        case ImportObjectTypes.FileMsg:
                        case ImportObjectTypes.FileGroupApi:
                            // Uses the full file name, or the folder name when the file name is
                            // empty. A stored row matches when its received date equals the
                            // incoming one, or when it has no received date and its
                            // DateLastModified equals info.DateCreated.
                            fileName = string.IsNullOrEmpty(info.FileNameFull) ? info.FolderNameFull : info.FileNameFull;

                            obj = db
                                .ImportedObjects
                                .Include(p => p.Processes)
                                .Where(p => p.Name.Equals(fileName)
                                    && (int)p.ObjectType == (int)info.ObjectType
                                    && (p.DateReceived == info.DateReceived
                                        || (p.DateReceived == null
                                                && p.DateLastModified == info.DateCreated)))
                                .OrderBy(p => p.Name)
                                .FirstOrDefault();

                            break;
                        case ImportObjectTypes.Imap:
                            // IMAP items are never looked up, so each call stores a new row and
                            // returns (true, 0).
                            obj = null;
                            fileName = info.MessageID;
                            break;
                        case ImportObjectTypes.Pst:
                            // PST items are keyed by the PST file path, with the same date rule as
                            // the file types.
                            fileName = info.PstFileNameFull;

                            obj = db
                                .ImportedObjects
                                .Include(p => p.Processes)
                                .Where(p => p.Name.Equals(fileName)
                                    && (int)p.ObjectType == (int)info.ObjectType
                                    && (p.DateReceived == info.DateReceived
                                        || (p.DateReceived == null
                                                && p.DateLastModified == info.DateCreated)))
                                .OrderBy(p => p.Name)
                                .FirstOrDefault();

                            break;
                        default:
                            // Thrown inside the try, so callers receive it as UpdateDbException.
                            throw new Exception("Unhandled import object type: " + info.ObjectType);
                    }

                    if (obj == null)
                    {
                        try
                        {
                            // From and Subject are stored only when the matching setting flags are
                            // set.
                            obj = new ImportedObject
                            {
                                Name = fileName,
                                UniqueUri = info.UniqueUri,
                                From = dbSettings.IsStoreInfoFrom ? info.From : null,
                                Subject = dbSettings.IsStoreInfoSubject ? info.Subject : null,
                                To = info.To,
                                Size = info.Size,
                                UserName = info.User,
                                ParentFolder = info.ParentMailFolder,
                                ObjectType = info.ObjectType,
                                LastAccessed = DateTime.Now,
                                ActiveServiceId = Global.ActiveServiceId,
                            };
                            
                            // A default DateTime means no value, so DateReceived is left unset,
                            // which keeps it eligible for the null branch of the lookup above.
                            if(!info.DateReceived.Equals(default(DateTime)))
                            {
                                obj.DateReceived = info.DateReceived;
                            }

                            if (!info.DateModified.Equals(default(DateTime)))
                            {
                                // Stores DateCreated into DateLastModified, which is the pair the
                                // lookup compares.
                                obj.DateLastModified = info.DateCreated;
                            }

                            db.ImportedObjects.Add(obj);
                        }
                        catch (Exception)
                        {
                            return (false, 0);
                        }

                        // Outside the inner try, so a failed save reaches the outer catches: a
                        // concurrency conflict returns (false, -2), and any other error becomes
                        // UpdateDbException.
                        db.SaveChanges();

                        return (true, 0);
                    }

                    // Processes was loaded by Include, so this filters in memory for any process
                    // not yet finished.
                    var runningProcess = obj.Processes.Where(p => !p.ProcessFinished).FirstOrDefault();

                    if (runningProcess == null)
                    {
                        // The row belongs to another service only when both claim fields are set
                        // and the service id differs. An unclaimed row, or one already claimed by
                        // this service, is claimed again with a fresh timestamp.
                        var isClaimedByOtherService = obj.LastAccessed != null
                            && obj.ActiveServiceId != null
                            && obj.ActiveServiceId != Global.ActiveServiceId;

                        if (!isClaimedByOtherService)
                        {
                            obj.LastAccessed = DateTime.Now;
                            obj.ActiveServiceId = Global.ActiveServiceId;
                            db.SaveChanges();

                            return (true, 0);
                        }
                    }

                    // Reached either with an unfinished process, returning its Id (for example
                    // (false, 42)), or with no process but a foreign claim, returning (false, -1).
                    return (false, runningProcess?.Id ?? -1);
                }
            }
            catch (DbUpdateConcurrencyException)
            {
                // Raised when SaveChanges finds the row changed since it was read, such as when
                // two services claim the same object at once.
                return (false, -2);
            }
            catch (Exception e)
            {
                var message = e.Message;

                while (e.InnerException != null)
                {
                    // Unlike the other methods, keeps the outer message and appends each inner
                    // exception's full string form, separated by "\n\r".
                    message = message + "\n\rInnerException: " + e.InnerException;
                    e = e.InnerException;
                }

                throw new UpdateDbException(message);

            }
        }

        
    }
}
