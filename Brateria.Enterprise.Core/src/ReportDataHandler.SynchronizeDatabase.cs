/*
 * Writes the loaded project's configuration into the SQL database and marks it as the active
 * project. It first creates or updates the project row, then rebuilds the project's component
 * blobs and syncs accounts, execution containers, workflows and profiles in that order. Each later
 * step depends on an earlier one: accounts link to the blobs, and containers link to the account
 * rows. Accounts, containers, workflows and profiles are handled the same way: every existing row
 * of the project is marked inactive, and only items still present in the configuration are
 * reactivated or inserted. After the database work it copies the project's .ocf file, and any
 * failure is rethrown as one UpdateDbException.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.Core
{
	public partial class ReportDataHandler
	{
		public void SynchronizeDatabase(CoreSettings settings, bool addService = true)
		{
			try
			{
				string dbLocation;
				Projects project;
				// The context is disposed when this block ends, so all database work must finish
				// before the .ocf copy below.
				using (SqlDbContext dbContext = GetDbContext(settings.DataBaseSettings))
				{
					// Global.LoadedConfigId is the key that identifies the project row.
					project = dbContext.Projects.Where(p => p.ProjectGuid.Equals(Global.LoadedConfigId)).FirstOrDefault();
					if (project == null)
					{
						try
						{
							project = new Projects
							{
								ProjectGuid = Global.LoadedConfigId,
								Path = Global.LoadedProjectFolder,
								Name = Path.GetDirectoryName(Global.LoadedProjectFolder),
								IsActive = true,
								WorkingFolder = settings.FolderSettings.TempFolder,
								LogFolder = settings.LoggingSettings.LogFolder
							};
							dbContext.Projects.Add(project);
							dbContext.SaveChanges();
						}
						catch (Exception)
						{
							throw;
						}
					}
					else
					{
						project.Path = Global.LoadedProjectFolder;
						// Picks the .ocf file whose name matches the project folder's name,
						// ignoring case. For example, folder "C:\P\Alpha\" is trimmed to
						// "C:\P\Alpha", giving "Alpha", which matches "alpha.ocf". First throws if
						// no such file exists, and that failure ends up in the outer catch.
						project.Name = Path.GetFileNameWithoutExtension(Directory.GetFiles(Global.LoadedProjectFolder, "*.ocf").First(p => Path.GetFileNameWithoutExtension(p).Equals(Path.GetFileName(Global.LoadedProjectFolder.TrimEnd('\\', '/')), StringComparison.OrdinalIgnoreCase)));
						project.IsActive = true;
						project.WorkingFolder = settings.FolderSettings.TempFolder;
						project.LogFolder = settings.LoggingSettings.LogFolder;
						dbContext.SaveChanges();
					}

					// Read after SaveChanges, so a newly inserted project already has its
					// generated Id here.
					Global.ActiveProjectId = project.Id;

					// The old blobs are only marked for deletion here. The delete runs together
					// with the new blob inserts at the next SaveChanges, which is the first
					// account insert or the per-account save.
					var componentBlobs = dbContext.ComponentBlobs.Where(p => p.Project.Id == project.Id);

					dbContext.RemoveRange(componentBlobs);

					// Keeps the new blob entities in memory so the accounts below can link to them
					// by settings Id before they are saved.
					List<ComponentBlob> listComponentBlobs = [];


					#region Stuf Import settings

					foreach (var stufImportSettings in ProfilesCollection.StufImportSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
					{
						var dbCb = new ComponentBlob
						{
							ComponentGuid = stufImportSettings.Id,
							Project = project,
							Name = stufImportSettings.Name,
							ComponentType = ComponentBlobTypes.StufImportSettings,
							Data = ComponentBlob.ObjectToJsonString(stufImportSettings)
						};
						dbContext.ComponentBlobs.Add(dbCb);
						listComponentBlobs.Add(dbCb);
					}
					#endregion


					#region Accounts
					// Check accounts which are in another project in the database
					foreach (BaseAccountSettings acc in CoreSettings.AccountList)
					{
						// Every account is checked against other projects before any account row
						// is changed, so a clash aborts the sync before this section alters any
						// account.
						Accounts existAccount = dbContext.Accounts.Where(p => p.AccountGuid == acc.Id && p.Project.Id != project.Id).Include(p => p.Project).FirstOrDefault();
						if (existAccount != null)
						{
							throw new Exception($"Account {acc.Name} with Guid {acc.Id} already exist in another project with id {existAccount.Project.Id}");
						}
					}

					// Make all accounts which are in this project in the database inactive
					var accountsInProject = dbContext.Accounts.Where(p => p.Project.Id == project.Id).ToList();
					// Rows for accounts or mailbox users that are no longer configured keep
					// existing but stay inactive.
					foreach (var account in accountsInProject)
					{
						account.IsActive = false;
					}

					// Add or update all accounts in Coresettings to project db
					foreach (BaseAccountSettings acc in CoreSettings.AccountList)
					{

						List<MailAccountUser> mailAccountUsersToIterate = [];

						// An Exchange account gets one row per enabled mailbox user. With no
						// enabled users, it gets no row in this pass.
						if (acc.AccountType == AccountTypes.Exchange)
						{
							mailAccountUsersToIterate.AddRange(acc.MailAccountUsers.Where(p => p.Enabled == true));
						}
						else
						{
							// A single placeholder user makes the loop below run exactly once for
							// accounts that are not Exchange accounts.
							mailAccountUsersToIterate.Add(new MailAccountUser());
						}

						foreach (MailAccountUser mailAccountUser in mailAccountUsersToIterate)
						{
							Accounts dbAccount = null;
							var dbAccs = dbContext.Accounts.Where(p => p.AccountGuid == acc.Id && p.Project.Id == project.Id);
							foreach (Accounts dbacc in dbAccs)
							{

								//Exchange account multi users
								if ((string.IsNullOrWhiteSpace(dbacc.AccountMailbox) && string.IsNullOrWhiteSpace(mailAccountUser.MailboxFilled)) || dbacc.AccountMailbox.Equals(mailAccountUser.MailboxFilled, StringComparison.InvariantCultureIgnoreCase))
								{
									dbAccount = dbacc;
								}
							}
							if (dbAccount == null)
							{
								try
								{
									// AccountGuid alone does not identify a row, because one
									// Exchange account can have several rows that differ only by
									// mailbox.
									dbAccount = new Accounts
									{
										AccountGuid = acc.Id,
										Name = acc.Name,
										Project = project,
										AccountHost = acc.HostName,
										AccountUserName = mailAccountUser.UserName,
										AccountMailbox = mailAccountUser.MailboxFilled,
										AccountDomain = acc.Domain,
										IsActive = acc.Enabled && mailAccountUser.Enabled,
										IsApiVisible = acc.IsApiVisible,
										ComponentBlob = acc.StufImportSettings is { IsDefault: false }
											? listComponentBlobs.First(p => p.ComponentGuid == acc.StufImportSettingsId)
											: null
									};
									dbContext.Accounts.Add(dbAccount);
									dbContext.SaveChanges();
									// The key is generated by SaveChanges. For an account with
									// several mailbox users, IdDb ends up holding the last user's
									// row Id.
									acc.IdDb = dbAccount.Id;
									// Skips the update path, because the new row was already
									// filled from the settings.
									continue;
								}
								catch (Exception)
								{
									// Account already exist with same guid.

									throw;
								}
							}

							dbAccount.AccountGuid = acc.Id;
							dbAccount.Name = acc.Name;
							dbAccount.AccountHost = acc.HostName;
							dbAccount.AccountUserName = mailAccountUser.UserName;
							dbAccount.AccountMailbox = mailAccountUser.MailboxFilled;
							dbAccount.AccountDomain = acc.Domain;
							dbAccount.Project = project;
							// A row is active only when both the account and this mailbox user are
							// enabled.
							dbAccount.IsActive = acc.Enabled && mailAccountUser.Enabled;
							dbAccount.IsApiVisible = acc.IsApiVisible;
							dbAccount.ComponentBlob = acc.StufImportSettings is { IsDefault: false }
								? listComponentBlobs.First(p => p.ComponentGuid == acc.StufImportSettingsId)
								: null;
							dbContext.Accounts.Attach(dbAccount);
							acc.IdDb = dbAccount.Id;
						}
						// Saves the updates made to existing rows of this account, and the pending
						// blob changes if no insert has saved them yet.
						dbContext.SaveChanges();
					}
					#endregion

					#region Containers
					var containersInProject = dbContext.ExecutionContainers.Where(p => p.Project.Id == project.Id).ToList();
					// Containers of disabled or removed accounts stay inactive, because only
					// enabled accounts are walked below.
					foreach (var container in containersInProject)
					{
						container.IsActive = false;
					}

					// Look up each enabled account's row in this project; its containers are saved under it
					foreach (BaseAccountSettings acc in CoreSettings.AccountList.Where(p => p.Enabled))
					{
						// For an Exchange account with several user rows this takes one of them.
						// If the account has no row, it is null and the container is stored
						// without an account.
						Accounts account = dbContext.Accounts.Where(p => p.AccountGuid == acc.Id && p.Project.Id == project.Id).Include(p => p.Project).FirstOrDefault();
						foreach (IActivityContainer actContainer in acc.Rulesflow.Activities)
						{
							RuleContainerTypes ruleContainerType;
							// Stuf and Boolean become rule conditions, Split becomes a workflow
							// container and UnZip becomes a completion container. SettingsProfile
							// and Exchange activities get no container. Any other activity type
							// throws and aborts the whole sync.
							switch (actContainer.ActivityType)
							{
								case Common.Interfaces.ActivityInterface.ActivityTypes.Stuf:
								case Common.Interfaces.ActivityInterface.ActivityTypes.Boolean:
									ruleContainerType = RuleContainerTypes.RuleCondition;
									break;
								case Common.Interfaces.ActivityInterface.ActivityTypes.Split:
									ruleContainerType = RuleContainerTypes.Workflow;
									break;
								case Common.Interfaces.ActivityInterface.ActivityTypes.UnZip:
									ruleContainerType = RuleContainerTypes.Completion;
									break;
								default:
									throw new Exception("Unhandled ActivityType: " + actContainer.ActivityType);
								case Common.Interfaces.ActivityInterface.ActivityTypes.SettingsProfile:
								case Common.Interfaces.ActivityInterface.ActivityTypes.Exchange:
									continue;
							}

							// Unlike the account check, this check runs inside the loop, so
							// containers handled earlier in the loop may already be saved when a
							// clash is found.
							var dbContainer = dbContext.ExecutionContainers.Where(p => p.ContainerGuid == actContainer.Id && p.Project.Id != project.Id).Include(p => p.Project).FirstOrDefault();
							if (dbContainer != null)
							{
								throw new Exception($"Execution container {actContainer.Name} with Guid {actContainer.Id} already exist in another project with id {dbContainer.Project.Id}");
							}
							dbContainer = dbContext.ExecutionContainers.Where(p => p.ContainerGuid.Equals(actContainer.Id) && p.Project.Id == project.Id).FirstOrDefault();
							if (dbContainer == null)
							{
								try
								{
									dbContainer = new ExecutionContainers
									{
										ContainerGuid = actContainer.Id,
										Account = account,
										Project = project,
										Name = actContainer.Name,
										SettingsName = actContainer.SettingsName,
										IsActive = true,
										ContainerType = ruleContainerType
									};
									dbContext.ExecutionContainers.Add(dbContainer);
									dbContext.SaveChanges();
									continue;
								}
								catch (Exception)
								{
									// Container already exist with same guid.
									throw;
								}
							}
							dbContainer.Name = actContainer.Name;
							dbContainer.SettingsName = actContainer.SettingsName;
							dbContainer.ContainerGuid = actContainer.Id;
							dbContainer.Project = project;
							dbContainer.Account = account;
							dbContainer.IsActive = true;
							dbContainer.ContainerType = ruleContainerType;
							// Update marks the row as modified. The change is written at the next
							// SaveChanges, either a later container insert or the save at the end
							// of the workflows section.
							dbContext.Update(dbContainer);
						}
					}
					#endregion

					#region Workflows
					// Check workflows which are in another project in the database
					foreach (SettingsProfile workflow in ProfilesCollection.WorkflowProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
					{
						// Only non-default workflows of the loaded project are checked. These are
						// the same ones that are added or updated below.
						Workflows existWorkflow = dbContext.Workflows.Where(p => p.ObjectGuid == workflow.Id && p.Project.Id != project.Id).Include(p => p.Project).FirstOrDefault();
						if (existWorkflow != null)
						{
							throw new Exception($"Workflow {workflow.Name} with Guid {workflow.Id} already exist in another project with id {existWorkflow.Project.Id}");
						}
					}

					// Make all workflows which are in this project in the database inactive
					var workflowsInProject = dbContext.Workflows.Where(p => p.Project.Id == project.Id).ToList();
					foreach (Workflows workflow in workflowsInProject)
					{
						workflow.IsActive = false;
					}

					// Add or update all workflows to project db
					foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
					{
						Workflows workflowUpdate = dbContext.Workflows.Where(p => p.ObjectGuid.Equals(workflow.Id) && p.Project.Id == project.Id)?.FirstOrDefault();

						// Every account uses this containerId (and contains this containerId in it's Rules workflow)
						IEnumerable<BaseAccountSettings> accountssOfContainer = CoreSettings.AccountList.Where(p => p.Rulesflow.Activities.Any(a => a.ActivitySettingsId == workflow.Id));


						if (workflowUpdate == null)
						{
							try
							{
								workflowUpdate = new Workflows
								{
									ObjectGuid = workflow.Id,
									Project = project,
									Name = workflow.Name,
									IsActive = true,
									IsApiVisible = workflow.IsApiVisible,
									AccountGuids = string.Join(";", accountssOfContainer.Select(p => p.Id))
								};
								dbContext.Workflows.Add(workflowUpdate);
								dbContext.SaveChanges();
								continue;
							}
							catch (Exception)
							{
								// Workflow already exist with same guid.
								throw;
							}
						}

						workflowUpdate.Name = workflow.Name;
						workflowUpdate.ObjectGuid = workflow.Id;
						workflowUpdate.Project = project;
						workflowUpdate.IsActive = true;
						workflowUpdate.IsApiVisible = workflow.IsApiVisible;
						workflowUpdate.AccountGuids = string.Join(";", accountssOfContainer.Select(p => p.Id));
						// The changes are saved in one batch at the end of this section.
						dbContext.Update(workflowUpdate);
					}
					dbContext.SaveChanges();
					#endregion

					#region Profiles
					// Check profiles which are in another project in the database
					foreach (SettingsProfile objectSettings in ProfilesCollection.ValidationSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId && (p as ValidationSettings).InvalidValidationAction == InvalidValidationActions.SendToValidationModule)
							.Union(ProfilesCollection.ZoneSelectionSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
							.Union(ProfilesCollection.DocReviewSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId)))
					{
						// Fails the sync if the same profile Id is already stored under a
						// different project.
						Profiles dbObject = dbContext.Profiles.Where(p => p.ProfileGuid == objectSettings.Id && p.Project.Id != project.Id).Include(p => p.Project).FirstOrDefault();
						if (dbObject != null)
						{
							throw new Exception($"Profile {objectSettings.Name} with Guid {objectSettings.Id} already exist in another project with id {dbObject.Project.Id}");
						}
					}

					// Make all profiles which are in this project in the database inactive
					var objectsInProject = dbContext.Profiles.Where(p => p.Project.Id == project.Id).ToList();
					foreach (var reviewObjectInProject in objectsInProject)
					{
						reviewObjectInProject.IsActive = false;
					}

					// Add or update all profiles to project db
					foreach (SettingsProfile objectSettings in ProfilesCollection.ValidationSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId && (p as ValidationSettings).InvalidValidationAction == InvalidValidationActions.SendToValidationModule)
							.Union(ProfilesCollection.ZoneSelectionSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
							.Union(ProfilesCollection.DocReviewSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId)))
					{
						// Profiles are matched by Id within this project only, because clashes
						// with other projects were rejected above.
						Profiles reviewObjectUpdate = dbContext.Profiles.Where(p => p.ProfileGuid.Equals(objectSettings.Id) && p.Project.Id == project.Id)?.FirstOrDefault();
						if (reviewObjectUpdate == null)
						{
							try
							{
								reviewObjectUpdate = new Profiles
								{
									ProfileGuid = objectSettings.Id,
									Project = project,
									Name = objectSettings.Name,
									IsActive = true
								};
								dbContext.Profiles.Add(reviewObjectUpdate);
								dbContext.SaveChanges();
								continue;
							}
							catch (Exception)
							{
								// Profile already exist with same guid.
								throw;
							}
						}

						reviewObjectUpdate.Name = objectSettings.Name;
						reviewObjectUpdate.ProfileGuid = objectSettings.Id;
						reviewObjectUpdate.Project = project;
						reviewObjectUpdate.IsActive = true;
						dbContext.Update(reviewObjectUpdate);
					}
					// Saves the profile updates and any container updates that are still pending.
					dbContext.SaveChanges();
					#endregion
				}

				// Builds the project's .ocf path from the folder name. For example, "C:\P\Alpha\"
				// gives "C:\P\Alpha\Alpha.ocf". The copy "Alpha.ocf_active" overwrites any earlier
				// copy.
				dbLocation = Path.Combine(Global.LoadedProjectFolder, Path.GetFileName(Global.LoadedProjectFolder.TrimEnd('\\', '/')) + ".ocf");
				File.Copy(dbLocation, dbLocation + "_active", true);
			}
			catch (Exception exception)
			{
				// Flattens the exception chain into one text. Each inner exception is appended
				// through string concatenation, which uses its ToString, so type and stack trace
				// are included.
				string message = exception.Message;
				while (exception.InnerException != null)
				{
					message += "\n\rInnerException: " + exception.InnerException;
					exception = exception.InnerException;
				}
				// Only the combined text is passed on. Callers see one exception type for every
				// failure above, including the validation throws and file errors.
				throw new UpdateDbException(message);
			}
		}
	}
}
