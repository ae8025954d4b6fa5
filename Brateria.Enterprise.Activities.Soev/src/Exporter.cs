/*
 * Adapts the SOEV export to the activity interface. Each Execute call builds a new
 * CollectionFeedService from the progress sink, process id and cancellation token captured at
 * construction, then runs it. Errors from the service reach the caller only as thrown exceptions,
 * and Dispose has nothing to release.
 */
using System;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Soev.Dto;
using Brateria.Enterprise.Activities.Soev.Helpers;
using Brateria.Enterprise.Activities.Soev.Services;

namespace Brateria.Enterprise.Activities.Soev
{
    public class Exporter : IActivity, IDisposable
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly System.Threading.CancellationToken _ct;

        public Exporter(System.IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct)
        {
            this._progress = progress;
            this._processId = processId;
            this._ct = ct;
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            var collectionService = new CollectionFeedService(_progress, _processId, _ct);
            collectionService.Execute(docProcess, baseSettings, pop);
            // The service's own result is ignored, so reaching this line means the export
            // succeeded.
            return true;
        }

        public void Dispose()
        {
        }
    }
}
