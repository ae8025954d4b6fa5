using System;
using System.Threading;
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
        /// Neither the step's settings nor a Microsoft Information Protection SDK are part of this
        /// repository or served, so the step cannot run.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            throw new NotSupportedException("Applying Microsoft Information Protection labels (MIP step): no MIP library is available");
        }

        public void Dispose()
        {
        }
    }
}
