/*
 * Keeps a PDF tagging activity that does no work: the constructor ignores its progress reporter,
 * process id and cancellation token, every Execute call throws NotSupportedException, and Dispose
 * releases nothing.
 */
using System;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.PdfTagging.Settings;

namespace Brateria.Enterprise.Activities.PdfTagging
{
    [Obsolete("PDF tagging has been removed from the core runtime.")]
    public sealed class PdfTagger : IActivity, IDisposable
    {
        public PdfTagger(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct) { }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // The exception is thrown before any argument is read, so callers get it even when
            // they pass null.
            throw new NotSupportedException("PDF tagging has been removed and is not available in the core runtime.");
        }

        public void Dispose()
        {
        }
    }
}
