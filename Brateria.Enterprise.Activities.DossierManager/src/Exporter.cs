/*
 * Runs one export by handing it to a dossier-creation service or a child-document service, chosen
 * by the export type in the settings. The progress reporter, process id and cancellation token
 * given to the constructor are stored and passed to a new service on each Execute call. Dispose
 * releases nothing.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.DossierManager.Services;
using Brateria.Enterprise.Activities.DossierManager.Settings;
using System;
using System.Threading;

namespace Brateria.Enterprise.Activities.DossierManager
{
    public class Exporter : IActivity, IDisposable
    {
        readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public Exporter(IProgress<ProgressMessage> progress,
                        int processId,
                        CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        public bool Execute(
            IDocumentProcess docProcess,
            Common.Settings.SettingsProfile baseSettings,
            IFieldPopulator pop)
        {
            // If baseSettings is not an ExportSettings, this cast gives null and reading
            // ExportType below throws.
            var settings = baseSettings as ExportSettings;

            // Only dossier creation receives the field populator. Any other enum value ends in a
            // plain Exception.
            return settings.ExportType switch
            {
                ExportSettings.ExportTypes.CreateDossier =>
                    new CreateDossierService(_progress, _processId, _ct)
                        .Execute(docProcess, settings, pop),
                ExportSettings.ExportTypes.CreateChildDocuments =>
                    new CreateChildDocumentService(_progress, _processId, _ct)
                        .Execute(docProcess, settings),
                _ =>
                    throw new Exception("Invalid export type")
            };
        }

        public void Dispose()
        {
        }
    }
}
