using System;
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Activities.Mip.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Mip
{
    /// <summary>
    /// The CustomSpecific step (Microsoft Information Protection labels). The engine creates it for
    /// that activity type.
    /// </summary>
    public class MipHandler : IActivity
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public MipHandler(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// For a test of a profile outside a process (the designer).
        /// </summary>
        public MipHandler(IProgress<ProgressMessage> progress, CancellationToken ct)
            : this(progress, 0, ct)
        {
        }

        /// <summary>
        /// No Microsoft Information Protection SDK is part of this repository or served, so the
        /// step cannot run.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            throw new NotSupportedException("Applying Microsoft Information Protection labels (MIP step): no MIP library is available");
        }

        public void ProcessProtectedDocuments(List<WorkflowDocument> documents, MipSettings settings, IFieldPopulator pop)
        {
            throw new NotSupportedException("Applying Microsoft Information Protection labels (MIP step): no MIP library is available");
        }

        public void Dispose()
        {
        }
    }
}
