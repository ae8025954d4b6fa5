/*
 * Agent service whose primary constructor takes a progress sink, process id and cancellation
 * token. Execute takes a document id, host, API key, state, file name, comment, tags and note and
 * returns true, and ExecuteCancellation also returns true.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Agent.Services
{
	public class AgentService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
	{
		private readonly IProgress<ProgressMessage> _progress = progress;
		private readonly int _processId = processId;

		private readonly CancellationToken _ct = ct;

		public bool Execute(Guid documentIdExternal, string hostName, string apiKey, ActivityStates state, string activeFileName, string comment, List<string> documentTags, string systemNote)
		{
			return true;
		}

		public bool ExecuteCancellation(Guid documentIdExternal, string hostName, string apiKey, int oldDocumentState)
		{
			return true;
		}
	}
}
