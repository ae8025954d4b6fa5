/*
 * Router is an activity that splices another workflow into the current one and sends the document
 * there. Execute works on a copy of the selected workflow, reports where it routes, calls
 * PerformRouteToExternalRule and then stores the copy as StoredSelectedWorkflow.
 * PerformRouteToExternalRule does the inclusion only the first time a target workflow id is seen
 * for a document process. An inclusion remaps OCR result profiles, checks document types, copies
 * the reachable activities and adds missing types. Each successful run sets NextActivityId to the
 * configured initial activity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Routing.Settings;

namespace Brateria.Enterprise.Activities.Routing
{
	public class Router : IActivity, IDisposable
	{
		/// <summary>
		/// Static, so every Router shares it. It maps a profile key to its SettingsProfile. It is
		/// invoked only for migration pairs whose two sides differ, and then needs a handler, or
		/// Invoke throws NullReferenceException.
		/// </summary>
		public static event Func<string, SettingsProfile> GetRecognitionSettings;

		private readonly IProgress<ProgressMessage> _progress;
		private readonly int _processId;
		private readonly CancellationToken _ct;

		public bool IsTest { get; set; }

		public Router(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
		{
			_progress = progress;
			_processId = processId;
			_ct = ct;
		}

		public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
		{
			// baseSettings must be a RoutingSettings; otherwise the as-cast yields null and the
			// next member access throws.
			RoutingSettings settings = baseSettings as RoutingSettings;
			// Changes go to the result of ObjectCopier.Clone, which only becomes
			// StoredSelectedWorkflow at the end; an exception on the way leaves
			// StoredSelectedWorkflow unassigned.
			WorkflowBase currentWorkflow = ObjectCopier.Clone(docProcess.ISelectedWorkflow as WorkflowBase);

			// A null Project means the target is in the same configuration, which is the only case
			// where self-inclusion by id can occur.
			if (settings.Project == null)
			{
				if(currentWorkflow.Id == settings.WorkflowId)
				{
					throw new Exception("A workflow cannot include itself");
				}

				_progress.Report(new ProgressMessage($"Routing to workflow: {settings.Workflow.Name} - activity:  {settings.InitialActvity.Name}", _processId));

				//Reroute to different activity or new included configuration
				PerformRouteToExternalRule(currentWorkflow, settings, docProcess);

			}
			else
			{
				_progress.Report(new ProgressMessage($"Routing to project: {settings.Project.Name} - workflow: {settings.Workflow.Name} - activity:  {settings.InitialActvity.Name}", _processId));
				//Reroute to different activity or new included configuration
				PerformRouteToExternalRule(currentWorkflow, settings, docProcess);
			}

			docProcess.StoredSelectedWorkflow = currentWorkflow;

			return true;
		}

		private void PerformRouteToExternalRule(Brateria.Enterprise.Common.Interfaces.IWorkflow wf, RoutingSettings settings, IDocumentProcess docProcess)
		{
			// Inclusion runs once per target workflow id; routing again to an included workflow
			// only sets NextActivityId below.
			if (!docProcess.IncludedWorkflowIds.Contains(settings.WorkflowId))
			{
				foreach (KeyValuePair<string, string> kp in settings.OcrResultMigrations)
				{
					//Any change required
					if (!kp.Key.Equals(kp.Value, System.StringComparison.OrdinalIgnoreCase))
					{
						// For a pair "A" to "B", every OcrResult in every medium of every export
						// document whose ProfileId is A's Id is switched to B's Id.
						var s1 = GetRecognitionSettings.Invoke(kp.Key);
						var s2 = GetRecognitionSettings.Invoke(kp.Value);

						if (s1 == null) { throw new Exception("Result migration profile " + kp.Key + " does not exist"); }
						if (s2 == null) { throw new Exception("Result migration profile " + kp.Value + " does not exist"); }

						foreach (WorkflowDocument doc in docProcess.AllExportDocumentsAll)
						{
							foreach (Medium m in doc.Media)
							{
								foreach (OcrResult o in m.OcrResults)
								{
									if (o.ProfileId == s1.Id)
									{
										o.ProfileId = s2.Id;
									}
								}

							}
						}
					}
				}

				//Check if doc types exist
				List<DocumentType> types = settings.Workflow.DocumentTypesInFlow;
				List<DocumentType> currentTypes = wf.DocumentTypesInFlow;

				// Every type of the current flow must exist by case-insensitive name in the target
				// flow; extra target types are allowed.
				foreach (DocumentType type in currentTypes)
				{
					if (!types.Any(p => p.Name.Equals(type.Name, System.StringComparison.InvariantCultureIgnoreCase)))
					{
						throw new Exception("Missing document type in target flow: " + type.Name);
					}
				}

				// First throws if the initial activity is not among the target's independent
				// activities.
				var initialAct = settings.Workflow.IndependantActivities.First(p => p.Id == settings.InitialActvity.Id) as ActivityContainerBase;

				// Candidates are the independent activities plus the target's conversion
				// activities; Union drops duplicates.
				var childActs = settings.Workflow.IndependantActivities.Union(settings.Workflow.Activities.Where(
					p=>p.ActivityType == ActivityTypes.Conversion));

				//Add all the activities 
				foreach (var act in childActs)
				{
					// Copies the initial activity and each candidate for which HasEndPointActivity
					// returns true; copies already added to wf stay if a routing activity aborts.
					if (act.Id == initialAct.Id || settings.Workflow.HasEndPointActivity(initialAct, act))
					{
						if (act.ActivityType == ActivityTypes.Routing)
						{
							throw new Exception("Only a single level of config inclusion is allowed. Included activities cannot contain another routing activity");
						}

						ActivityContainerBase newAct = ObjectCopier.Clone(act as ActivityContainerBase);

						//Get the correct doc type ids (all copied activities must point to the doc types in the calling workflow)
						for (int iType = 0; iType < newAct.AssignedDocumentTypeIds.Count; iType++)
						{
							// Ids are mapped through names: a target type "Invoice" with id X
							// becomes the current process's "Invoice" id Y. Without a match the
							// old id is kept.
							string docTypeName = types.FirstOrDefault(p => p.Id == newAct.AssignedDocumentTypeIds[iType])?.Name;

							DocumentType currentType = docProcess.CurrentDocumentTypes.FirstOrDefault(p => p.Name.Equals(docTypeName, System.StringComparison.InvariantCultureIgnoreCase));

							if (currentType != null)
							{
								newAct.AssignedDocumentTypeIds[iType] = currentType.Id;
							}
						}

						wf.Activities.Add(newAct);
					}
				}

				//Add all the doc types (if they do not already exist)
				foreach (DocumentType type in settings.Workflow.DocumentTypesInFlow)
				{
					// Unlike the checks above, this match uses an exact, case-sensitive name.
					if (!docProcess.CurrentDocumentTypes.Any(p=>p.Name.Equals(type.Name)))
					{
						docProcess.CurrentDocumentTypes.Add(type);
					}
				}

				//Save which workflow's were included
				docProcess.IncludedWorkflowIds.Add(settings.WorkflowId);
			}

			//Now set the activity to call next
			docProcess.NextActivityId = settings.InitialActvity.Id;
		}

		/// <summary>
		/// Holds nothing that needs releasing.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
