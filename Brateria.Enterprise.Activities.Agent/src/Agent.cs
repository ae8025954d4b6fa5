/*
 * Activity entry point that keeps the progress sink, process id and cancellation token passed to
 * its primary constructor in read-only fields. Execute returns true for any document process,
 * settings and populator, and Dispose does no work.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Agent
{
	public class Agent(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : IActivity, IDisposable
	{
		private readonly IProgress<ProgressMessage> _progress = progress;
		private readonly int _processId = processId;
		private readonly CancellationToken _ct = ct;

		public bool Execute(IDocumentProcess docProcess, Common.Settings.SettingsProfile baseSettings, IFieldPopulator pop)
		{				 			
			return true;
		}

	    
		public void Dispose()
        {
        }
    }
}
