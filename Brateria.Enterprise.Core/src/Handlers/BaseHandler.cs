/*
 * Defines what every storage handler must provide: connecting with account settings, listing files
 * or folders in several selection modes, downloading, uploading, moving and deleting, and writing
 * or clearing state files. The class calls none of these abstract members itself, so the order of
 * calls is set by callers and subclasses. The constructor only stores the progress reporter,
 * cancellation token and process id in protected fields for subclasses to use while they work.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.Handlers
{
    public abstract class BaseHandler
    {
        /// <summary>
        /// Set once by the constructor and never changed in this class.
        /// </summary>
        protected int ProcessId;
        protected CancellationToken Ct;
        protected IProgress<ProgressMessage> Progress;

        public string HandlerName { get; set; }

        public abstract void Connect(BaseAccountSettings account);
        public abstract List<CEFileInfo> ListFilesByDateModified(BaseAccountSettings account, string parentFolder);
        public abstract List<CEFileInfo> ListFilesByTriggerSimple(BaseAccountSettings account, string parentFolder);
        /// <summary>
        /// Takes a regex and a test flag, unlike the simple trigger listing, and returns plain file
        /// entries.
        /// </summary>
        public abstract List<CEFileInfo> ListFilesByTriggerXml(BaseAccountSettings account, string parentFolder, string triggerRegex, bool isTest);
        /// <summary>
        /// Returns import batches rather than single file entries, so callers handle its result
        /// differently from the other listing methods.
        /// </summary>
        public abstract List<SCFileImportBatch> ListFilesByScript(BaseAccountSettings account, string parentFolder, string scriptName, bool isTest);

		public abstract List<CEFileInfo> ListFoldersByDateModified(BaseAccountSettings account, string parentFolder);
        public abstract List<CEFileInfo> ListFoldersByTriggerSimple(BaseAccountSettings account, string parentFolder);

        public abstract void DownloadFile(CEFileInfo file, string targetFile);
        public abstract void Upload(string fileName, string fileContent);
        public abstract void MoveFile(string file, string targetFile);
        public abstract void DeleteFile(string file);
        public abstract void DeleteFolder(string file);

        /// <summary>
        /// Protected internal: reachable from subclasses and from any code in the same assembly,
        /// not only from derived types.
        /// </summary>
        protected internal abstract void ClearStateFiles(string bsyFileName);
        protected internal abstract void GenerateBsyFile(string bsyFileName);
        protected internal abstract void GenerateErrFile(string errFileName, string errText);

        /// <summary>
        /// Stores its arguments and does no connecting; Connect must be called separately before
        /// any listing or transfer.
        /// </summary>
        public BaseHandler(IProgress<ProgressMessage> progress, CancellationToken ct, int processId)
		{
			Ct = ct;
			ProcessId = processId;
            Progress = progress;
        }
    }
}
