using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.ConfigurationMetadata;

namespace Brateria.Enterprise.Activities.Routing.Settings
{
    /// <summary>
    /// Settings for the routing object
    /// </summary>
    [Serializable]
    public class RoutingSettings : SettingsProfile
    {
        private Guid _targetProjectId;
        private Guid _workflowId;
        private Guid _activityId;

        /// <summary>
        /// This event is raised when the workflow settings has to be fetched (when execution is run on server)
        /// </summary>
        public static event Func<Guid, IWorkflow> GetWorkflowSettings;

        /// <summary>
        /// Constructor
        /// </summary>
        public RoutingSettings()
        {
            // The property has no setter, so this single list is created once and is only ever
            // changed in place.
            OcrResultMigrations = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Unique identifier of the project to which processing is to be routed.
        /// </summary>
        [ConfigurationHelp("Identifier of the project to which processing is routed.")]
        public Guid TargetProjectId
        {
            get { return _targetProjectId; }
            set
            {
                // Guid.Empty is ignored here, so an empty value never clears the target. Only
                // assigning null to Project clears it. The same rule applies to WorkflowId and
                // ActivityId.
                if (!value.Equals(Guid.Empty))
                {
                    _targetProjectId = value;
                }
            }
        }

        /// <summary>
        /// Project that processing is to be routed to (based on TargetProjectId)
        /// </summary>
        public IProject Project
        {
            get
            {
                if (_targetProjectId.Equals(Guid.Empty))
                {
                    return null;
                }
                else
                {
                    return ProjectsCollection.Projects.FirstOrDefault(p => p.Id == _targetProjectId);
                }
            }
            set
            {
                if (value == null)
                {
                    _targetProjectId = Guid.Empty;
                }
                else
                {
                    _targetProjectId = value.Id;
                }
            }
        }

        /// <summary>
        /// Unique identifier of the workflow within the project to be routed.
        /// </summary>
        [ConfigurationHelp("Identifier of the target workflow. Validation requires this workflow for non-default profiles.", DependsOn = "TargetProjectId")]
        public Guid WorkflowId
        {
            get { return _workflowId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    _workflowId = value;
                }
            }
        }

        /// <summary>
        /// Workflow object to be routed
        /// </summary>
        public IWorkflow Workflow
        {
            get
            {
                if (_workflowId == Guid.Empty)
                {
                    return null;
                }

                // If the project for the routing object couldn't be found (for example because it's running on the remote machine), just get the workflow some other way
                if (Project == null || Global.ExecutingAssembly != ExecutingAssembly.Designer)
                {
                    return GetWorkflowSettings(_workflowId);
                }
                else
                {
                    return Project.WorkflowsCollection.FirstOrDefault(p => p.Id.Equals(_workflowId));
                }
            }
            set
            {
                if (value == null)
                {
                    _workflowId = Guid.Empty;
                }
                else
                {
                    _workflowId = value.Id;
                }
            }
        }

        /// <summary>
        /// Unique identifier of the activity that the workflow is to be started at.
        /// </summary>
        [ConfigurationHelp("Identifier of the activity at which the routed workflow starts. Validation requires a resolvable activity for non-default profiles.", DependsOn = "WorkflowId")]
        public Guid ActivityId
        {
            get { return _activityId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    _activityId = value;
                }
            }
        }

        /// <summary>
        /// Activity object to start the workflow at.
        /// </summary>
        public IActivityContainer InitialActvity
        {
            get
            {
                if (_activityId == Guid.Empty)
                {
                    return null;
                }

                // The workflow is read once into a local because each access to Workflow repeats
                // the project or event lookup.
                IWorkflow wf = Workflow;
                if (wf == null)
                {
                    return null;
                }

                return wf.Activities.FirstOrDefault(p => p.Id == _activityId);
            }
            set
            {
                if (value == null)
                {
                    _activityId = Guid.Empty;
                }
                else
                {
                    _activityId = value.Id;
                }
            }
        }

        /// <summary>
        /// Stops the current item after the routing operation
        /// </summary>
        [ConfigurationHelp("Stops execution of the current workflow after the routing operation.")]
        public bool StopExecution { get; set; }

        /// <summary>
        /// If enabled, the target OCR result for a specified source OCR result will be matched to a new identifier upon the routing operation.
        /// </summary>
        [ConfigurationHelp("Maps OCR-result identifiers from the source workflow to identifiers used by the target workflow.")]
        public List<KeyValuePair<string, string>> OcrResultMigrations { get; }

        /// <summary>
        /// This should serialize the settings to an xml node.
        /// </summary>
        /// <param name="xml">An xml document that includes all settings</param>
        /// <returns>An xml node with the settings</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = xml.CreateElement(GetType().FullName);

            // Base settings
            xn = SaveBaseToXml(xml, xn);

            // Workflow id
            XmlElement xnSettings = xml.CreateElement("WorkflowId");
            xnSettings.InnerText = WorkflowId.ToString();
            xn.AppendChild(xnSettings);

            // Project id
            xnSettings = xml.CreateElement("TargetProjectId");
            xnSettings.InnerText = TargetProjectId.ToString();
            xn.AppendChild(xnSettings);

            // Activity id
            xnSettings = xml.CreateElement("ActivityId");
            xnSettings.InnerText = ActivityId.ToString();
            xn.AppendChild(xnSettings);

            // Stop
            xnSettings = xml.CreateElement("StopExecution");
            xnSettings.InnerText = StopExecution.ToString();
            xn.AppendChild(xnSettings);

            // OCR result migrations
            xnSettings = xml.CreateElement("OcrResultMigrations");
            // Pairs are joined with "||" and each key and value with "|". For example,
            // [("a","b"),("c","d")] becomes "a|b||c|d", and an empty list becomes an empty string.
            xnSettings.InnerText = String.Join("||", OcrResultMigrations.Select(p => p.Key + "|" + p.Value));
            xn.AppendChild(xnSettings);

            return xn;
        }

        /// <summary>
        /// Loads settings from xml. Doesn't perform validation.
        /// </summary>
        /// <param name="xnMain">Xml node to load from</param>
        /// <param name="optional">Some settings are missing in xml, usually when loading from very old workflows</param>
        /// <returns>Returns self</returns>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);

            // The setters ignore empty Guids, so an empty or absent id in the XML leaves whatever
            // id this object already held.
            TargetProjectId = Common.SettingsLoader.LoadGuid(xnMain, "TargetProjectId", optional);
            WorkflowId = Common.SettingsLoader.LoadGuid(xnMain, "WorkflowId", optional);
            ActivityId = Common.SettingsLoader.LoadGuid(xnMain, "ActivityId", optional);
            StopExecution = Common.SettingsLoader.LoadBoolean(xnMain, "StopExecution", optional);
            // The list is cleared first so that loading twice into the same object does not append
            // duplicate mappings.
            OcrResultMigrations.Clear();
            // The string uses the format written by SaveToXml. An empty string yields no entries,
            // because empty pieces are dropped.
            string[] values = Brateria.Enterprise.Common.SettingsLoader.LoadString(xnMain, "OcrResultMigrations", optional).Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string value in values)
            {
                // Each entry must contain a '|'. Only the first two pieces are kept, so a key or
                // value that itself contains '|' is split wrongly.
                OcrResultMigrations.Add(new KeyValuePair<string, string>(value.Split('|')[0], value.Split('|')[1]));
            }

            return this;
        }

        /// <summary>
        /// Validate the object
        /// </summary>
        /// <returns></returns>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = new List<ValidateResult>();

            // We cannot validate default settings, as they might miss details not available at the time of creation
            if (!IsDefault)
            {
                if (Workflow == null)
                {
                    result.Add(new ValidateResult("Workflow must be set"));
                }
                else if (InitialActvity == null)
                {
                    result.Add(new ValidateResult("Initial activity must be set"));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true if this settings object contains the specified project id (this method is used when deleting projects)
        /// </summary>
        /// <param name="id">Id of the Project to be deleted</param>
        /// <returns>True if the project id is present in the object</returns>
        public bool HasProjectId(Guid id)
        {
            // TargetProjectId is Guid.Empty only while no target has been set. In that case,
            // passing Guid.Empty here returns true.
            return TargetProjectId.Equals(id);
        }

        /// <summary>
        /// Replaces the project id in the object with a new id. This is performed when a project is duplicated and the child-items must be replaced.
        /// </summary>
        /// <param name="oldId">Id of the project to be replaced</param>
        /// <param name="newId">New id of the project</param>
        public void ReplaceProjectId(Guid oldId, Guid newId)
        {
            if (TargetProjectId.Equals(oldId))
            {
                // If newId is Guid.Empty the setter ignores it, and the old id stays in place.
                TargetProjectId = newId;
            }
        }
    }
}
