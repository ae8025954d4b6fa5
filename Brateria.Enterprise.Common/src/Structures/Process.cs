/*
 * Persisted workflow process for one imported object, holding its state, tags, timing, license and
 * page counts and mail folders, with links to its account, workflow, project, profile, service,
 * parent and child processes, and steps. The tag, note and last-user setters trim over-long text
 * to their StringLength limit, while the other annotated strings are only validated.
 * LastUpdateTime and ProcessCorrupted are derived on read, and ActivityState and LastUpdateTime
 * take part in optimistic concurrency. ProcessException pairs an exception with its activity
 * container, and ProcessStep records one activity run with its document counts, state and note.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class Process
    {
        private string _processTag1;
        private string _processTag2;
        private string _processTag3;
        private string _processTag4;
        private string _processTag5;
        private string _processTagDescription;

        private DateTime? _lastUpdateTime;
        public int Id { get; set; }

        /// <summary>
        /// Version is limited to 10 characters by validation only; a longer value is not trimmed.
        /// </summary>
        [StringLength(10, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 10 characters")]
        public string Version { get; set; }
        public InitProcessActions InitProcessAction { get; set; }

        
        public string AccessLabel { get; set; }
        
        
        public string AccessUsers{ get; set; }
        
        
        public string AccessGroups { get; set; }
        public bool IsDossierManagerProcess { get; set; }
        

        public ProcessStates ProcessState { get; set; }

        /// <summary>
        /// Compared on update for optimistic concurrency: if another writer has changed the
        /// activity state since this row was read, the save is rejected.
        /// </summary>
        [ConcurrencyCheck]
        public ActivityStates ActivityState { get; set; }
        

        public ActivityTypes ActivityType { get; set; }
        

        /// <summary>
        /// Values longer than 255 characters are cut to their first 255, so a 300-character tag
        /// stores characters 0 to 254. Null, empty and shorter values are kept unchanged, so
        /// StringLength validation never sees an over-long value set through this setter.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag1
        {
            get { return _processTag1; }
            set
            {
                if (!string.IsNullOrEmpty(value) &&
                    value.Length > 255)
                {
                    _processTag1 = value.Substring(0, 255);
                }
                else
                {
                    _processTag1 = value;
                }
            }
        }

        /// <summary>
        /// Same 255-character trimming as ProcessTag1.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag2
        {
            get { return _processTag2; }
            set
            {
                if (!string.IsNullOrEmpty(value) &&
                    value.Length > 255)
                {
                    _processTag2 = value.Substring(0, 255);
                }
                else
                {
                    _processTag2 = value;
                }
            }
        }

        /// <summary>
        /// Trimmed to 255 characters like the other tags.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag3
        {
            get { return _processTag3; }
            set
            {
                if (!string.IsNullOrEmpty(value) &&
                    value.Length > 255)
                {
                    _processTag3 = value.Substring(0, 255);
                }
                else
                {
                    _processTag3 = value;
                }
            }
        }

        /// <summary>
        /// Trimmed to 255 characters; a value of exactly 255 is stored as given.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag4
        {
            get { return _processTag4; }
            set
            {
                if (!string.IsNullOrEmpty(value) &&
                    value.Length > 255)
                {
                    _processTag4 = value.Substring(0, 255);
                }
                else
                {
                    _processTag4 = value;
                }
            }
        }

        /// <summary>
        /// Trimmed to 255 characters; null is stored as null.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag5
        {
            get { return _processTag5; }
            set
            {
                if (!string.IsNullOrEmpty(value) &&
                    value.Length > 255)
                {
                    _processTag5 = value.Substring(0, 255);
                }
                else
                {
                    _processTag5 = value;
                }
            }
        }

        /// <summary>
        /// The description follows the same 255-character trimming as the five tags.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTagDescription
        {
            get { return _processTagDescription; }
            set
            {
                if (!string.IsNullOrEmpty(value) &&
                    value.Length > 255)
                {
                    _processTagDescription = value.Substring(0, 255);
                }
                else
                {
                    _processTagDescription = value;
                }
            }
        }

        /// <summary>
        /// Only annotated: longer paths are not trimmed here and fail StringLength validation
        /// instead.
        /// </summary>
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string WorkingFolder { get; set; }
        
        public Uri CallbackUri { get; set; }
        public string CallbackSecret { get; set; }
        
        
        public int Priority { get; set; }

        public Guid NextActivityId { get; set; }
        public string NextActivityName { get; set; }
        
        public bool IsExternalActivityFinished { get; set; }

        public bool IsEncrypted { get; set; }
        
        public bool BodyImported { get; set; }
        
        public DateTime? StartProcessTime { get; set; }
        public DateTime? EndProcessTime { get; set; }
        public DateTime? StartDownloadTime { get; set; }
        public DateTime? EndDownloadTime { get; set; }
        
        /// <summary>
        /// When no value has been set, this reads StartProcessTime, so a process started at 10:00
        /// and never updated reports 10:00. Setting it to null brings the fallback back.
        /// </summary>
        [ConcurrencyCheck]
        public DateTime? LastUpdateTime
        {
            get { return _lastUpdateTime.HasValue ? _lastUpdateTime : StartProcessTime; }
            set { _lastUpdateTime = value; }
        }
        
        public bool ProcessFinished { get; set; }
        public bool CorruptedImportMailSent { get; set; }
        
        /// <summary>
        /// License and page counters are plain integers, and nothing here limits or totals them.
        /// </summary>
        public int LicenseCount { get; set; }
        
        public int AdvLicenseCount { get; set; }
        public int PageLicenseCount { get; set; }
        public int ClassPageLicenseCount { get; set; }
        
        public int PageCount { get; set; }
        
        /// <summary>
        /// The three mail folder paths are annotated but not trimmed.
        /// </summary>
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string SrcMailFolder { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string DestMailFolder { get; set; }
        
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ProcMailFolder { get; set; }
        public string ExtraProperties { get; set; }

        /// <summary>
        /// Nullable ids of related records; each pairs by name with a navigation property below,
        /// and null leaves that link empty.
        /// </summary>
        public int? ImportedObjectId { get; set; }

        public int? AccountId { get; set; }
        public bool ReprocessPending { get; set; }
        
        public string MatchedRules { get; set; }

        /// <summary>
        /// Backing field for LastActiveUser, whose setter trims values to 255 characters like the
        /// tags.
        /// </summary>
        private string lastActiveUser;
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string LastActiveUser
        {
            get { return lastActiveUser; }
            set { lastActiveUser = !String.IsNullOrEmpty(value) && value.Length > 255 ? value.Substring(0, 255) : value; }
        }

        public int? WorkflowId { get; set; }

        public int? ExecutionContainerId { get; set; }

        public int? ServerId { get; set; }

        public int? ProfileId { get; set; }

        public int? ProjectId { get; set; }
        public Guid? GroupId { get; set; }

        public int? CreationUserId { get; set; }

        public Guid? DossierDocumentParentId { get; set; }
        public bool DossierDocumentIsExcluded { get; set; }
        public bool DossierDocumentIsParent { get; set; }


        public bool SkipValidationWhenValid { get; set; }

        public int? ParentProcessId { get; set; }

        public virtual ImportedObject ImportedObject { get; set; }
        public virtual Accounts Account { get; set; }
        public virtual Workflows Workflow { get; set; }
        public virtual ExecutionContainers ExecutionContainer { get; set; }
        
        public virtual Projects Project { get; set; }
        public virtual Profiles Profile { get; set; }


        public virtual Services Service { get; set; }

        public virtual Process ParentProcess { get; set; }
        public virtual ICollection<Process> ChildProcesses { get; set; }

        public virtual ICollection<ProcessStep> ProcessSteps { get; set; }
        public SecurityUser CreationUser { get; set; }

        /// <summary>
        /// Only ProcessSteps is created; ChildProcesses stays null until it is assigned or loaded.
        /// </summary>
        public Process()
        {
            ProcessSteps = new List<ProcessStep>();
        }

        /// <summary>
        /// Not stored. This is true when the process has not finished and is not in the Validating
        /// state: an unfinished process in Validating gives false, an unfinished process in any
        /// other state gives true, and a finished process always gives false.
        /// </summary>
        [NotMapped]
        public bool ProcessCorrupted
        {
            get
            {
                return !ProcessFinished && !(ProcessState == ProcessStates.Validating);
            }

        }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ExternalProcessObjectPath { get; set; }

        /// <summary>
        /// Backing field for ProcessNote, whose setter keeps at most the first 1000 characters of a
        /// non-empty value.
        /// </summary>
        private string _processNote;
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ProcessNote
        {
            get { return _processNote; }
            set
            {
                if (!string.IsNullOrEmpty(value) &&
                    value.Length > 1000)
                {
                    _processNote = value.Substring(0, 1000);
                }
                else
                {
                    _processNote = value;
                }
            }
        }
    }



    /// <summary>
    /// Serializable pair of an exception and the activity container it came from, both exposed as
    /// public fields that the constructor sets.
    /// </summary>
    [Serializable()]
    public class ProcessException
    {
        public ProcessException(Interfaces.IActivityContainer cont, Exception ex)
        {
            Exception = ex;
            ActivityContainer = cont;
        }
        public Exception Exception;
        public Interfaces.IActivityContainer ActivityContainer;
    }




    /// <summary>
    /// One activity run within a process, holding the activity id and name, start and end times,
    /// document and error counts at start and end, its state, user, object path and note.
    /// </summary>
    [Serializable]
    public class ProcessStep
    {
        public int Id { get; set; }

        public Guid ActivityId { get; set; }

        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string ActivityName { get; set; }
        public DateTime? StartProcessTime { get; set; }
        public DateTime? EndProcessTime { get; set; }
        public int DocCountStart { get; set; }
        public int DocCountEnd { get; set; }
        public int DocCountErrStart { get; set; }
        public int DocCountErrEnd { get; set; }

        public ActivityStates State { get; set; }

        /// <summary>
        /// Note keeps only the first 1000 characters of a longer value; ActivityName, User and
        /// ObjectPath are only annotated and are not trimmed.
        /// </summary>
        private string _note;
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string Note
        {
            get { return _note; }
            set
            {
                if (!string.IsNullOrEmpty(value) &&
                    value.Length > 1000)
                {
                    _note = value.Substring(0, 1000);
                }
                else
                {
                    _note = value;
                }
            }
        }

        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string User { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ObjectPath { get; set; }
        /// <summary>
        /// Navigation to the owning process.
        /// </summary>
        public virtual Process Process { get; set; }


        public ActivityTypes ActivityType { get; set; }
    }
}
