/*
 * Runs the Elasticsearch export as an activity. Each Execute call builds a new NearDoublesService
 * from the progress sink, process id and cancellation token given to the constructor, then passes
 * it the document process, settings and field populator.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Activities.ElasticFeeder.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.ElasticFeeder.Services;

namespace Brateria.Enterprise.Activities.ElasticFeeder
{
    public class Exporter : IActivity, IDisposable
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;
        public Exporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            var service = new NearDoublesService(_progress, _processId, _ct);
            service.Execute(docProcess, baseSettings, pop);
            // The service either returns true or throws, so reaching this line means the document
            // was indexed.
            return true;
        }

        /// <summary>
        /// Holds nothing to release; the shared Elasticsearch client outlives this object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
