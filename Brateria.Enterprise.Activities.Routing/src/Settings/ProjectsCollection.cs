using Brateria.Enterprise.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Routing.Settings
{
	[Serializable]
	public class ProjectsCollection
	{
		private static readonly List<Project> _projects = new List<Project>();
		private static bool _eventsInitialized;

		public static List<Project> Projects
		{
			get => _projects;
		}

		public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
		{
			return BaseItemsCollection.LoadSettings(id, items);
		}

		public static Guid SaveSettings(ISettingsObject item, bool bSaveAsNew, IList itemsList)
		{
			return BaseItemsCollection.SaveSettings<Project>(item, bSaveAsNew, itemsList);
		}

		public static Project LoadSettingsCopy(Guid id, List<Project> items)
		{
			return ObjectCopier.Clone(items.First(a => a.Id == id));
		}

		public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
		{
			//get boolean properties
			PropertyInfo[] props = typeof(ProjectsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
			return BaseItemsCollection.SaveToXml(xml, xnNodeItems, props);
		}

		public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
		{
			InitializeEvents();
			
			//get boolean properties
			PropertyInfo[] props = typeof(ProjectsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
			string sMainNodeName = "Projects";
			XmlNodeList nodeList = null;

			foreach (PropertyInfo p in props.Where(p => !p.Name.StartsWith("All")))
			{
				bool bFoundItems = false;
				var list = p.GetValue(null) as List<Project>;
				// For an external project, items are merged into the existing list. Otherwise the
				// list is rebuilt from this node.
				if (!isExternalProject)
				{
					list.Clear();
				}
				Type type;

				XmlNode oFolder = xnMain.SelectSingleNode(sMainNodeName + "/" + p.Name);
				if (oFolder != null)
				{
					if (oFolder.ChildNodes.Count > 0)
					{
						//find logic
						if (oFolder.FirstChild.Attributes.Count > 0)
						{
							// The type comes from the first child only. Nodes are then selected by
							// that type's name, so children of any other type are ignored.
							type = Type.GetType(oFolder.FirstChild.Attributes["AssemblyQualifiedName"].Value);
						}
						else
						{
							//this is used previously
							type = Type.GetType(oFolder.FirstChild.Name);
						}

						if (type != null)
						{
							bFoundItems = true;
							nodeList = xnMain.SelectNodes(sMainNodeName + "/" + p.Name + "/" + type.FullName);
							foreach (XmlNode item in nodeList)
							{
								var proj = (Project)Activator.CreateInstance(type);
								proj.ParentProjectId = projectId;
								var lItem = (Project)proj.LoadFromXml(item, optional);
								var settingsObjects = list.ToArray();
								// On a duplicate Id the first entry loaded wins and later ones are
								// dropped.
								if (!settingsObjects.Any(p => p.Id.Equals(lItem.Id)))
								{
									list.Add(lItem);
								}
							}
						}

					}

					// A type was resolved, yet nothing ended up in the list.
					if (list.Count == 0 & bFoundItems)
					{
						throw new Exception(sMainNodeName + " list was not filled correctly");
					}
				}
			}
		}

		public static List<ValidateResult> ValidateAllItems()
		{
			List<ValidateResult> validateResults = new List<ValidateResult>();

			var projIds = Projects.Select(p => p.Id).ToList();
			// The loaded configuration's id is included so that a clash with it is flagged too.
			projIds.Add(Global.LoadedConfigId);

			foreach (var act in Projects)
			{
				var primResults = act.Validate(projIds);

				//Tag results
				foreach (var res in primResults)
				{
					res.ObjectId = act.Id;
					res.ObjectTypeString = act.GetType().Name;
					res.ObjectName = act.Name;
					res.ObjectType = ValidateResult.ObjectTypes.Project;
					validateResults.Add(res);
				}
			}

			return validateResults;
		}

		public static Project GetItem(Guid id)
		{
			return Projects.FirstOrDefault(p => p.Id.Equals(id));
		}

		public static void AddItemGlobal(Project item, bool duplicateIfExists)
		{
			if (item == null)
			{
				return;
			}

			//First check if the id already exists in the global collection (use that id)
			if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
			{
				item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
				return;
			}

			ICollection<Project> items = Projects;
			Guid previousGuid = item.Id;
			//Store the item under different Guid
			item.Id = Guid.NewGuid();

			//Ensure this name does not exist in the items list
			if (items.Any(p => p.Name.Equals(item.Name, System.StringComparison.OrdinalIgnoreCase)))
			{
				//if needed, rename target item
				if (duplicateIfExists)
				{
					//Rename and add as new
					int postFixCount = 1;
					string newName = item.Name;

					// The suffix is appended to the original name. Example: with "Scan" and
					// "Scan1" taken, the item becomes "Scan2".
					while (items.Any(p => p.Name.Equals(newName, System.StringComparison.OrdinalIgnoreCase)))
					{
						newName = item.Name + postFixCount++;
					}

					item.Name = newName;
					items.Add(item);

					//Adding to stored sources collection
					Global.UpdatedStoredIds.Add(previousGuid, item.Id);
				}
				else
				{
					//Get source profile guid
					item.Id = items.First(p => p.Name.Equals(item.Name, System.StringComparison.OrdinalIgnoreCase)).Id;
				}
			}
			else
			{
				items.Add(item);

				//Adding to stored sources collection
				Global.UpdatedStoredIds.Add(previousGuid, item.Id);
			}
		}

		public static void ReplaceItemGlobal(Project item)
		{
			if (item == null)
			{
				return;
			}

			//First check if the id already exists in the global collection (use that id)
			if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
			{
				item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
				return;
			}

			ICollection<Project> items = Projects;
			Guid previousGuid = item.Id;
			//Store the item under different Guid
			item.Id = Guid.NewGuid();

			//Ensure this name does not exist in the items list
			var existing = items.FirstOrDefault(p => p.Name.Equals(item.Name, System.StringComparison.OrdinalIgnoreCase));
			if (existing != null)
			{
					// The replaced entry's id is mapped to the new id so that references to it
					// follow.
					Global.UpdatedStoredIds.Add(existing.Id, item.Id);
					items.Remove(existing);
			}

			items.Add(item);

			//Adding to stored sources collection
			if (!Global.UpdatedStoredIds.ContainsKey(previousGuid))
			{
				Global.UpdatedStoredIds.Add(previousGuid, item.Id);
			}
		}

		public static void InitializeEvents()
		{
			if (_eventsInitialized) { return; }
			_eventsInitialized = true;
		}
		public static void ClearCollections()
		{
			//get boolean properties
			PropertyInfo[] props = typeof(ProjectsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);

			foreach (PropertyInfo p in props.Where(p => !p.Name.StartsWith("All")))
			{
				var list = p.GetValue(null) as List<Project>;
				list.Clear();
			}
		}

		/// <summary>
		/// Blank gives null. A rooted or UNC path is returned unchanged. An empty or loaded-config
		/// id resolves against the loaded folder. Otherwise the path resolves against the linked
		/// project whose ProjectId matches. Example: ProjectPath C:\p\config.xml with "img\a.png"
		/// gives C:\p\img\a.png.
		/// </summary>
		public static string ParseRelativePath(string relativePath, Guid projectId)
		{
			if (string.IsNullOrWhiteSpace(relativePath))
			{
				return null;
			}

			// A path stored with '\' separators gets this system's separator (no change on Windows).
			relativePath = relativePath.Replace('\\', Path.DirectorySeparatorChar);

			if (Path.IsPathRooted(relativePath) || relativePath.StartsWith(@"\\"))
			{
				return relativePath;
			}
			
			if(projectId == Guid.Empty || projectId == Global.LoadedConfigId)
			{
				return string.IsNullOrWhiteSpace(Global.LoadedProjectFolder) ? null : Path.Combine(Global.LoadedProjectFolder, relativePath);
			}
			
			// ProjectId is set only once that project's workflows have been loaded, so an unloaded
			// project matches nothing and gives null.
			var project = Projects.FirstOrDefault(p => p.ProjectId == projectId);
			
			if(project == null || string.IsNullOrWhiteSpace(project.ProjectPath))
			{
				return null;
			}

			//Its possible that was stored as just the path (e.g. the project was added as /val_c/r_test/proj_rt/ rather than /val_c/r_test/proj_rt/config.xml)
			//In this case just use the project path
			if (Directory.Exists(project.ProjectPath))
			{
				return Path.Combine(project.ProjectPath, relativePath);
			}
			
			var folder = Path.GetDirectoryName(project.ProjectPath);

			return string.IsNullOrWhiteSpace(folder) ? null : Path.Combine(folder, relativePath);
		}
	}
}
