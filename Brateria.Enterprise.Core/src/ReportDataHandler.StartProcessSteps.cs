/*
 * Records how a document process advances through its early workflow stages in the database, and
 * looks up per-service settings by host. Each method opens its own context from the settings,
 * except LogStartProcessStep, which can reuse a context the caller passes in. Each method loads
 * one Process row by id, copies counters, tags and states from the in-memory BaseDocumentProcess,
 * and often appends a ProcessStep before one SaveChanges. Database failures are rethrown as
 * UpdateDbException, with every inner exception's text appended to the message.
 */
using Brateria.Enterprise.Callbacks;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using System;
using System.Linq;
using Process = Brateria.Enterprise.Common.Structures.Process;

namespace Brateria.Enterprise.Core
{
	public partial class ReportDataHandler
	{
		/// <summary>
		/// Returns the path of the activated project as Path\Name.ocf for the first matching
		/// service, ordered by ServerGuid so the pick is repeatable when several rows match. Throws
		/// when no service has an active activated project; the designer then gets an empty path
		/// and opens its most recent file instead.
		/// </summary>
		public string GetActivatedConfig(DataBaseSettings dbSettings, string hostName, int serviceIndex, ServiceTypes serviceType)
		{
			// The context is disposed when the method returns, after the query has run.
			using var context = GetDbContext(dbSettings);

			// In the Designer only the host name filters the rows; serviceIndex and serviceType
			// are ignored. Both sides are lowercased, so "SRV01" matches "srv01".
			var activeProjectPath =
				Global.ExecutingAssembly == ExecutingAssembly.Designer
				? context.Services
				.Where(p => p.HostName.ToLower() == hostName.ToLower() &&
							p.ActivatedProject != null &&
							p.ActivatedProject.IsActive)
				.OrderBy(p => p.ServerGuid)
				.Select(p => Path.Combine(p.ActivatedProject.Path, p.ActivatedProject.Name + ".ocf"))
				.FirstOrDefault()
				: context.Services
				.Where(p => p.HostName.ToLower() == hostName.ToLower() &&
							p.ServiceIndex == serviceIndex && (int)p.ServiceType == (int)serviceType &&
							p.ActivatedProject != null &&
							p.ActivatedProject.IsActive)
				.OrderBy(p => p.ServerGuid)
				.Select(p => Path.Combine(p.ActivatedProject.Path, p.ActivatedProject.Name + ".ocf"))
				.FirstOrDefault();
			// No match gives the Designer an empty string, while any other executing assembly gets
			// an exception.
			return activeProjectPath ?? (Global.ExecutingAssembly == ExecutingAssembly.Designer ? "" : throw new Exception("No activated config found"));
		}

		/// <summary>
		/// Uses the same host, index and type filter and ServerGuid ordering as the non-Designer
		/// branch of GetActivatedConfig.
		/// </summary>
		public DateTime? GetServiceLastPublished(DataBaseSettings dbSettings, string hostName, int serviceIndex, ServiceTypes serviceType)
		{
			try
			{
				using var context = GetDbContext(dbSettings);
				// FirstOrDefault yields the default of the selected value when no service matches,
				// rather than throwing.
				return context.Services
						.Where(p => p.HostName.ToLower() == hostName.ToLower() &&
								p.ServiceIndex == serviceIndex && (int)p.ServiceType == (int)serviceType)
					.OrderBy(p => p.ServerGuid).Select(p => p.LastConfigInitialized).FirstOrDefault();
			}
			catch (Exception ex)
			{
				// Flattens the exception chain into one message. An outer error with one inner
				// exception gives "outer message\n\rInnerException: " followed by the inner
				// exception's full text, including its type and stack trace.
				var errMessage = ex.Message;
				while (ex.InnerException != null)
				{
					errMessage += "\n\rInnerException: " + ex.InnerException;
					ex = ex.InnerException;
				}

				throw new UpdateDbException(errMessage);
			}
		}

		/// <summary>
		/// Marks the process as failed and stores errMessage as its note.
		/// </summary>
		public void LogReturnedBatchError(DataBaseSettings dbSettings, int processId, string errMessage)
		{
			try
			{
				using var context = GetDbContext(dbSettings);
				// First throws when no row has this id; that error is wrapped like any other
				// failure below.
				var process = context.Processes
					.Where(p => p.Id == processId).First();

				process.ProcessNote = errMessage;
				process.ActivityState = ActivityStates.Error;
				process.LastUpdateTime = DateTime.Now;
				// Clears ServerId in the same save as the Error state.
				process.ServerId = null;
				context.SaveChanges();
			}
			catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
			{
				//Ignore this - another server has updated document row
			}
			catch (Exception ex)
			{
				// Builds the message by the same inner-exception walk as the other methods.
				var message = ex.Message;
				while (ex.InnerException != null)
				{
					message += "\n\rInnerException: " + ex.InnerException;
					ex = ex.InnerException;
				}

				throw new UpdateDbException(message);
			}
		}

		/// <summary>
		/// Saves the process's state for an external activity, then sends the ProcessStarted
		/// notification.
		/// </summary>
		internal void LogStartExternalActivity(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, IActivityContainer act)
		{
			try
			{
				// Declared outside the using block so CallbackUri can still be read after the
				// context is disposed.
				Process process = null;
				using (var context = GetDbContext(dbSettings))
				{
					process = context.Processes
						.Where(p => p.Id == docProcess.ProcessId).Single();

					// doc process handled by external service -  Manage and edit in invetory to external party before continue
					process.ProcessState = docProcess.EntityProcess.ProcessState;
					process.ExternalProcessObjectPath = docProcess.EntityProcess.ExternalProcessObjectPath;
					process.ProcMailFolder = docProcess.ProcessingMailFolder;
					// The profile is looked up by the activity's settings id. FirstOrDefault
					// leaves Profile null when no profile matches.
					process.Profile = context.Profiles.FirstOrDefault(p => p.ProfileGuid == act.ActivitySettingsId);
					process.IsEncrypted = docProcess.EntityProcess.IsEncrypted;
					process.ActivityState = docProcess.EntityProcess.ActivityState;
					process.ProcessTag1 = docProcess.ProcessTag1;
					process.ProcessTag2 = docProcess.ProcessTag2;
					process.ProcessTag3 = docProcess.ProcessTag3;
					process.ProcessTag4 = docProcess.ProcessTag4;
					process.ProcessTag5 = docProcess.ProcessTag5;
					process.ProcessTagDescription = docProcess.ProcessTagDescription;
					process.LicenseCount = docProcess.DocLicenseCount;
					process.AdvLicenseCount = docProcess.AdvLicenseCount;
					process.PageLicenseCount = docProcess.AnoPageLicenseCount;
					process.PageCount = docProcess.PageCount;
					process.LastUpdateTime = DateTime.Now;

					// Must follow the ActivityState copy above, because it overrides that value.
					if (docProcess.PartialValidationSuspended)
						process.ActivityState = ActivityStates.SuspendedExternal;

					// Clears ServerId in the same save as the new state.
					process.ServerId = null;

					context.SaveChanges();
				}

				// Force do callback on start. 
				new CallBackHandler().SendProcessNotification(process.CallbackUri, docProcess.ProcessId, CallbackStates.ProcessStarted, _progress);
			}
			catch (Exception ex)
			{
				// A failure of the callback is also caught here and surfaces as UpdateDbException,
				// even though the row was already saved.
				var errMessage = ex.Message;
				while (ex.InnerException != null)
				{
					errMessage += "\n\rInnerException: " + ex.InnerException;
					ex = ex.InnerException;
				}

				throw new UpdateDbException(errMessage);
			}
		}

		/// <summary>
		/// Records the download stage. The process is marked Completed, and a finished "Upload"
		/// step is added with the download start and end times.
		/// </summary>
		public void LogDownloadProcessStep(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, string user, string stateObjectPath = null)
		{
			try
			{
				using var context = GetDbContext(dbSettings);
				var process = context.Processes
					.Where(p => p.Id == docProcess.ProcessId).Single();

				// Copies the in-memory ProcessState only when it is a defined enum value;
				// otherwise the stored state is kept.
				if (Enum.IsDefined(typeof(ProcessStates), docProcess.EntityProcess.ProcessState))
					process.ProcessState = docProcess.EntityProcess.ProcessState;

				process.ActivityState = ActivityStates.Completed;
				process.Priority = docProcess.EntityProcess.Priority;
				process.NextActivityId = docProcess.NextActivityId;

				// Falls back to "" when there is no workflow, it has no activities, or none has
				// the next activity's id.
				process.NextActivityName = docProcess.ISelectedWorkflow?.Activities?.FirstOrDefault(p => p.Id == docProcess.NextActivityId)?.Name ?? "";
				process.ProcessNote = docProcess.EntityProcess.ProcessNote;
				// A null stateObjectPath also clears any external path stored earlier.
				process.ExternalProcessObjectPath = stateObjectPath;
				process.LicenseCount = docProcess.DocLicenseCount;
				process.AdvLicenseCount = docProcess.AdvLicenseCount;
				process.PageLicenseCount = docProcess.AnoPageLicenseCount;
				process.PageCount = docProcess.PageCount;
				process.LastUpdateTime = DateTime.Now;

				process.ProcessTag1 = docProcess.ProcessTag1; ;
				process.ProcessTag2 = docProcess.ProcessTag2; ;
				process.ProcessTag3 = docProcess.ProcessTag3; ;
				process.ProcessTag4 = docProcess.ProcessTag4; ;
				process.ProcessTag5 = docProcess.ProcessTag5; ;
				process.ProcessTagDescription = docProcess.ProcessTagDescription;

				// A batch counts as one document; anything else counts its children, so an import
				// with 3 children records 3.
				int docCount = docProcess.Info.ObjectType == ImportObjectTypes.Batch ? 1 : docProcess.Info.Children.Count;

				// Start and end counts are equal and error counts are zero, because the step is
				// logged only after the download has finished.
				var processStep = new ProcessStep
				{
					DocCountStart = docCount,
					DocCountEnd = docCount,
					DocCountErrStart = 0,
					DocCountErrEnd = 0,
					ActivityName = "Upload",
					ActivityId = new Guid("22222222-2222-2222-2222-222222222222"),
					StartProcessTime = docProcess.StartDownloadTime,
					EndProcessTime = docProcess.EndDownloadTime,
					State = ActivityStates.Completed,
					User = user,
					ObjectPath = stateObjectPath
				};

				process.ProcessSteps.Add(processStep);

				context.SaveChanges();
			}
			catch (Exception ex)
			{
				// Same message flattening as in the other methods.
				var errMessage = ex.Message;
				while (ex.InnerException != null)
				{
					errMessage += "\n\rInnerException: " + ex.InnerException;
					ex = ex.InnerException;
				}

				throw new UpdateDbException(errMessage);
			}
		}

		/// <summary>
		/// Records the rule-matching stage as a finished step whose state is the caller's
		/// stepState.
		/// </summary>
		public void LogRuleMatchProcessStep(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, string user, string stateObjectPath = null, ActivityStates stepState = ActivityStates.Completed, string note = null)
		{
			try
			{
				using var context = GetDbContext(dbSettings);
				var process = context.Processes
					.Where(p => p.Id == docProcess.ProcessId).Single();

				// doc process is done... log it all..
				process.ProcessState = docProcess.EntityProcess.ProcessState;
				// The process row is either Error or Completed. Any stepState other than Error is
				// stored on the process as Completed, though the step keeps the exact value.
				process.ActivityState = stepState == ActivityStates.Error ? ActivityStates.Error : ActivityStates.Completed;
				process.Priority = docProcess.EntityProcess.Priority;
				process.NextActivityId = docProcess.NextActivityId;

				process.NextActivityName = docProcess.ISelectedWorkflow?.Activities?.FirstOrDefault(p => p.Id == docProcess.NextActivityId)?.Name ?? "";
				process.ProcessNote = docProcess.EntityProcess.ProcessNote;
				process.ExternalProcessObjectPath = stateObjectPath;
				process.LicenseCount = docProcess.DocLicenseCount;
				process.AdvLicenseCount = docProcess.AdvLicenseCount;
				process.PageLicenseCount = docProcess.AnoPageLicenseCount;
				process.PageCount = docProcess.PageCount;
				process.LastUpdateTime = DateTime.Now;

				// Document counts come from the export lists; start and end are equal because the
				// step is written once, after matching.
				var processStep = new ProcessStep
				{
					DocCountStart = docProcess.AllExportDocumentsAll.Count,
					DocCountEnd = docProcess.AllExportDocumentsAll.Count,
					DocCountErrStart = docProcess.AllExportDocumentsError.Count,
					DocCountErrEnd = docProcess.AllExportDocumentsError.Count,
					ActivityName = "RuleMatching",
					ActivityId = new Guid("11111111-1111-1111-1111-111111111111"),
					ActivityType = ActivityTypes.RuleCondition | ActivityTypes.Import,
					StartProcessTime = docProcess.StartRuleMatchTime == default(DateTime) ? DateTime.Now : docProcess.StartRuleMatchTime,
					EndProcessTime = docProcess.EndRuleMatchTime == default(DateTime) ? DateTime.Now : docProcess.EndRuleMatchTime,
					State = stepState,
					Note = note,
					User = user,
					ObjectPath = stateObjectPath
				};

				process.ProcessSteps.Add(processStep);

				context.SaveChanges();

				// Points the in-memory process at the row just saved, so later steps start from
				// the stored values.
				docProcess.EntityProcess = process;
			}
			catch (Exception ex)
			{
				var errMessage = ex.Message;
				while (ex.InnerException != null)
				{
					errMessage += "\n\rInnerException: " + ex.InnerException;
					ex = ex.InnerException;
				}

				throw new UpdateDbException(errMessage);
			}
		}

		/// <summary>
		/// Opens a step for the activity act and sets the process row up to run it.
		/// </summary>
		public void LogStartProcessStep(SqlDbContext dbContext, DataBaseSettings dbSettings, BaseDocumentProcess docProcess, IActivityContainer act, string user, bool isManual = false, string stateObjectPath = null)
		{
			// Tracks which context is in use so the finally block can tell whether this method
			// created it.
			SqlDbContext context = null;
			try
			{
				if (dbContext != null)
				{
					context = dbContext;
				}
				else
				{
					context = GetDbContext(dbSettings);
				}

				var process = context.Processes
					.Where(p => p.Id == docProcess.ProcessId).Single();

				process.ProcessState = docProcess.EntityProcess.ProcessState;
				// A Reserved process stays Reserved; every other activity state becomes Ready.
				process.ActivityState = docProcess.EntityProcess.ActivityState == ActivityStates.Reserved ? ActivityStates.Reserved : ActivityStates.Ready; ;
				process.ActivityType = act.ActivityType;
				process.Priority = docProcess.EntityProcess.Priority;
				process.NextActivityId = docProcess.NextActivityId;
				process.NextActivityName = docProcess.ISelectedWorkflow?.Activities?.FirstOrDefault(p => p.Id == docProcess.NextActivityId)?.Name ?? "";
				process.ProcessNote = docProcess.EntityProcess.ProcessNote;
				process.ExternalProcessObjectPath = stateObjectPath;

				process.ProcessTag1 = docProcess.ProcessTag1; ;
				process.ProcessTag2 = docProcess.ProcessTag2; ;
				process.ProcessTag3 = docProcess.ProcessTag3; ;
				process.ProcessTag4 = docProcess.ProcessTag4; ;
				process.ProcessTag5 = docProcess.ProcessTag5; ;
				process.ProcessTagDescription = docProcess.ProcessTagDescription;

				process.LicenseCount = docProcess.DocLicenseCount;
				process.AdvLicenseCount = docProcess.AdvLicenseCount;
				process.PageLicenseCount = docProcess.AnoPageLicenseCount;
				process.PageCount = docProcess.PageCount;
				process.LastUpdateTime = DateTime.Now;
				// For any activity type other than Other, the state becomes WorkflowPending unless
				// it is already Processed or Validating. An Other activity keeps the copied state.
				if (act.ActivityType != ActivityTypes.Other
					&& process.ProcessState != ProcessStates.Processed
					&& process.ProcessState != ProcessStates.Validating)
				{
					process.ProcessState = ProcessStates.WorkflowPending;
				}

				var processStep = new ProcessStep
				{
					DocCountStart = docProcess.AllExportDocumentsAll.Where(p => p.IsProcessCompleted == false).Count(),
					DocCountEnd = docProcess.AllExportDocumentsAll.Where(p => p.IsProcessCompleted == false).Count(),
					DocCountErrStart = docProcess.AllExportDocumentsError.Count,
					DocCountErrEnd = docProcess.AllExportDocumentsError.Count,
					ActivityName = act.Name,
					ActivityId = act.Id,
					ActivityType = act.ActivityType,
					StartProcessTime = DateTime.Now,
					State = ActivityStates.Ready,
					User = user,
					ObjectPath = stateObjectPath,
				};
				// The step is attached before the manual adjustment below; that adjustment still
				// reaches the database because it is made before SaveChanges.
				process.ProcessSteps.Add(processStep);

				// A manual step is closed at once, so its end time equals its start time.
				if (isManual)
				{
					processStep.EndProcessTime = processStep.StartProcessTime;
					processStep.DocCountEnd = processStep.DocCountStart;
				}

				context.SaveChanges();

				docProcess.EntityProcess = process;
			}
			catch (Exception ex)
			{
				// Unlike the other methods, this message also includes the outer exception's stack
				// trace.
				var errMessage = ex.Message + ex.StackTrace;
				while (ex.InnerException != null)
				{
					errMessage += "\n\rInnerException: " + ex.InnerException;
					ex = ex.InnerException;
				}

				throw new UpdateDbException(errMessage);
			}
			finally
			{
				// Disposes only a context this method opened itself; a context passed in by the
				// caller stays open for the caller to use and dispose.
				if (dbContext == null)
				{
					context?.Dispose();
				}
			}
		}
	}
}
