/*
 * Project describes a link to another configuration file, held by its own Id, name, file path and
 * description. SaveToXml and LoadFromXml round-trip only those four values. ProjectId and the
 * workflows are filled by LoadWorkflowsCollection, which reads the file at ProjectPath. Validate
 * checks ProjectId against a list of ids. The copy-paste and store members do nothing.
 */
using System;
using System.Collections;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Activator = System.Activator;
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Routing.Settings
{
	[Serializable]
	public class Project : IProject
	{
		/// <summary>
		/// Set by ProjectsCollection.LoadFromXml to the id of the configuration that loaded this
		/// entry.
		/// </summary>
		public Guid ParentProjectId { get; set; }

		/// <summary>
		/// This entry's own id, fresh for each construction; it is separate from ProjectId.
		/// </summary>
		public Guid Id { get; set; }

		public string Name { get; set; }

		public string ProjectPath { get; set; }

		/// <summary>
		/// Read from the file's ConfigId attribute by LoadWorkflowsCollection; Guid.Empty until
		/// then, and never written by SaveToXml.
		/// </summary>
		public Guid ProjectId { get; set; }

		public string Description { get; set; }

		public List<IWorkflow> WorkflowsCollection { get; set; }

		public Project()
		{
			this.Id = Guid.NewGuid();
			WorkflowsCollection = new List<IWorkflow>();
		}

		/// <summary>
		/// Naming the element after the runtime type lets ProjectsCollection.LoadFromXml find the
		/// nodes by type.FullName.
		/// </summary>
		public virtual XmlElement SaveToXml(XmlDocument xml)
		{
			//new node
			XmlElement flowsNode = xml.CreateElement(GetType().FullName);

			//Id
			XmlElement item = xml.CreateElement("Id");
			item.InnerText = Id.ToString();
			flowsNode.AppendChild(item);

			//Name
			item = xml.CreateElement("Name");
			item.InnerText = Name;
			flowsNode.AppendChild(item);

			item = xml.CreateElement("ProjectPath");
			item.InnerText = ProjectPath;
			flowsNode.AppendChild(item);

			//Description
			item = xml.CreateElement("Description");
			item.InnerText = Description;
			flowsNode.AppendChild(item);

			return flowsNode;
		}

		public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			//Id
			Id = SettingsLoader.LoadGuid(xnMain,"Id", optional);

			//Name
			Name = SettingsLoader.LoadString(xnMain, "Name", optional);

			// Paths stored on Windows ("C:\p\config.ocf", "..\p\config.ocf") get this system's separator.
			ProjectPath = SettingsLoader.LoadString(xnMain, "ProjectPath", optional)?.Replace('\\', System.IO.Path.DirectorySeparatorChar);

			//Description
			Description = SettingsLoader.LoadString(xnMain, "Description", optional);

			return this;
		}

		public void Migrate(ConfigMigration migration)
		{
			// Only the path takes part in migration.
			ProjectPath = migration.Migrate(ProjectPath, MigrationProperties.MigrationPropertiesEmpty, false);			
		}

		public virtual List<ValidateResult> Validate(List<Guid> projectIds)
		{
			List<ValidateResult> validateResults = new List<ValidateResult>();

			// Counts occurrences of ProjectId in projectIds; for [a, b, a] with ProjectId a the
			// count is 2, giving one result.
			if (projectIds.Count(p=>p == ProjectId) > 1)
			{
				validateResults.Add(new ValidateResult("Project requires a unique Id, please open the projects configuration and generate a new one"));
			}

			return validateResults;
		}

		public virtual void StoreItems()
		{

		}

		public void LoadWorkflowsCollection<T>() where T : IWorkflow, new()
		{
			// Any loaded workflow stops a reload, so the file is read at most once per instance
			// unless the list is cleared.
			if(WorkflowsCollection.Any())
			{
				return;
			}

			XmlDocument xdoc = new XmlDocument();

			// A missing path or file leaves the list empty and ProjectId unchanged, so a later
			// call tries again.
			if (string.IsNullOrEmpty(ProjectPath) || !System.IO.File.Exists(ProjectPath))
			{
				return ;
			}

			xdoc.Load(ProjectPath);
			var xRoot = xdoc.SelectSingleNode("Configuration");
			// Throws if the Configuration root or its ConfigId attribute is missing, or if the
			// value is not a Guid.
			ProjectId = Guid.Parse(xRoot.Attributes["ConfigId"].Value);

			var wfNodeList = xRoot.SelectNodes("Profiles/WorkflowProfiles/Brateria.Enterprise.Core.Settings.Workflow");
			foreach (XmlNode wfNode in wfNodeList)
			{
				T wf = new T();
				// Each node loads with optional true; a result that is not an IWorkflow is added
				// as null.
				WorkflowsCollection.Add(wf.LoadFromXml(wfNode, true) as IWorkflow);
			}

		}

		public virtual void UnStoreItems()
		{

		}

		public virtual void UpdateFromStored(RulePasteLogic logic)
		{
			
		}

		public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
		{
			return Array.Empty<IItemsCopyPaste>();
		}

		public virtual bool HasComponentId(Guid id)
		{
			return false;
		}

		public virtual void ReplaceComponentId(Guid oldId, Guid newId)
		{
			
		}
	}
}
