/*
 * Holds an activity's configuration, writes it to an "Activity" XML element and reads it back, and
 * passes script renames, component id changes and copy-paste snapshots on to its settings profile
 * and its condition profile. SaveToXml and LoadFromXml share element names, so a change to one has
 * to be made in the other. The settings profile itself is not written, only its id; the condition
 * profile is written in full. StoreItems has to run before UnStoreItems, since UnStoreItems only
 * reaches the profile that StoreItems kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Settings
{
    /// <summary>
    /// Base of an activity of a workflow: its id, name, type, the id of the settings profile it runs
    /// with, the end points it routes to and the document types it is restricted to. The engine's
    /// ActivityContainer adds how the settings are found and how the activity runs.
    /// </summary>
    [Serializable]
    public abstract class ActivityContainerBase : IActivityContainer, ISettingsObject, IValidate
    {
        /// <summary>
        /// How much of an activity the designer's workflow diagram shows.
        /// </summary>
        public enum DesignDetails
        {
            /// <summary>
            /// DesignDetail is saved and loaded as the member's number, so a reorder or insertion
            /// here changes what saved activities load as.
            /// </summary>
            [Description("Basic")]
            Basic,
            [Description("Extended")]
            Extended,
            [Description("Advanced")]
            Advanced
        }

        /// <summary>
        /// The lists start empty because SaveToXml iterates them and LoadFromXml clears and fills
        /// them in place.
        /// </summary>
        protected ActivityContainerBase()
        {
            // A fresh id for each new instance; LoadFromXml replaces it with the stored one.
            Id = Guid.NewGuid();
            EndPoints = new List<WorkflowEndPoint>();
            AssignedDocumentTypeIds = new List<Guid>();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public Guid ProjectId { get; set; }

        public ActivityTypes ActivityType { get; set; }

        public Guid ActivitySettingsId { get; set; }

        public List<WorkflowEndPoint> EndPoints { get; set; }

        /// <summary>
        /// The first end point; null when the activity has none.
        /// </summary>
        public WorkflowEndPoint SingleEndPoint => EndPoints?.FirstOrDefault();

        /// <summary>
        /// The derived class decides how the profile is found; SettingsName, HasScriptCnt,
        /// StoreItems and GetChildComponents all go through it.
        /// </summary>
        public abstract SettingsProfile ActivitySettings { get; }

        /// <summary>
        /// The snapshot taken by StoreItems and released by UnStoreItems.
        /// </summary>
        public SettingsProfile StoredActivitySettings { get; set; }

        /// <summary>
        /// Condition that decides whether the activity runs (set by the engine's container).
        /// </summary>
        public SettingsProfile ActivityConditionSettings { get; set; }

        public string SettingsName => ActivitySettings?.Name;

        public bool IsEnableAssignedDocumentTypes { get; set; }

        public List<Guid> AssignedDocumentTypeIds { get; set; }

        public bool StoreBatchState { get; set; }

        public bool PreventNoDocs { get; set; }

        public bool StoreInStatistics { get; set; }

        public DesignDetails DesignDetail { get; set; }

        public double DesignPositionX { get; set; }

        public double DesignPositionY { get; set; }

        /// <summary>
        /// Most activities need documents to do anything.
        /// </summary>
        public virtual bool IsRequireDocsForProcess => true;

        /// <summary>
        /// The first end point whose RouteId matches; null when none matches or EndPoints is null.
        /// </summary>
        public WorkflowEndPoint RouteEndPoint(Guid routeId)
        {
            return EndPoints?.FirstOrDefault(p => p.RouteId == routeId);
        }

        public abstract void ExecuteActivity(IDocumentProcess docProcess, IFieldPopulator pop, IProgress<ProgressMessage> progress, CancellationToken ct, int processId);

        /// <summary>
        /// Sums the counts of both profiles, a missing profile counting 0: settings 2 and condition
        /// 1 give 3.
        /// </summary>
        public int HasScriptCnt(string name)
        {
            return (ActivitySettings?.HasScriptCnt(name) ?? 0) + (ActivityConditionSettings?.HasScriptCnt(name) ?? 0);
        }

        public void ReplaceScript(string oldName, string newName)
        {
            ActivitySettings?.ReplaceScript(oldName, newName);
            ActivityConditionSettings?.ReplaceScript(oldName, newName);
        }

        /// <summary>
        /// Only the condition profile is checked here; an override can add checks for the rest.
        /// </summary>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var results = new List<ValidateResult>();
            if (ActivityConditionSettings != null)
            {
                results.AddRange(ActivityConditionSettings.Validate(parentIds));
            }

            return results;
        }

        /// <summary>
        /// The snapshot is taken before StoreItems is called on it, so the call reaches the kept
        /// profile.
        /// </summary>
        public void StoreItems()
        {
            StoredActivitySettings = ActivitySettings;
            StoredActivitySettings?.StoreItems();
            ActivityConditionSettings?.StoreItems();
        }

        /// <summary>
        /// UnStoreItems runs on the snapshot before the reference is cleared; in the other order
        /// the null-conditional call would do nothing.
        /// </summary>
        public void UnStoreItems()
        {
            StoredActivitySettings?.UnStoreItems();
            StoredActivitySettings = null;
            ActivityConditionSettings?.UnStoreItems();
        }

        public abstract void UpdateFromStored(RulePasteLogic logic);

        /// <summary>
        /// Yields only the settings profile, and nothing when it is null; the condition profile is
        /// not listed.
        /// </summary>
        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (ActivitySettings != null)
            {
                yield return ActivitySettings;
            }
        }

        /// <summary>
        /// True for the settings profile's own id or any id the condition profile reports.
        /// </summary>
        public bool HasComponentId(Guid id)
        {
            return ActivitySettingsId == id || (ActivityConditionSettings?.HasComponentId(id) ?? false);
        }

        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (ActivitySettingsId == oldId)
            {
                ActivitySettingsId = newId;
            }

            ActivityConditionSettings?.ReplaceComponentId(oldId, newId);
        }

        /// <summary>
        /// Export the activity to an XmlElement
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain = xml.CreateElement("Activity");

            AppendElement(xml, xeMain, "Id", Id.ToString());
            AppendElement(xml, xeMain, "Name", Name);
            AppendElement(xml, xeMain, "Description", Description);
            // The type is stored as its number, as UpdateAnoConfig expects it.
            AppendElement(xml, xeMain, "ActivityType", ((int)ActivityType).ToString());
            AppendElement(xml, xeMain, "ActivitySettingsId", ActivitySettingsId.ToString());
            // Booleans are written with ToString as "True" or "False", the form LoadBoolean
            // parses.
            AppendElement(xml, xeMain, "IsEnableAssignedDocumentTypes", IsEnableAssignedDocumentTypes.ToString());
            AppendElement(xml, xeMain, "StoreBatchState", StoreBatchState.ToString());
            AppendElement(xml, xeMain, "PreventNoDocs", PreventNoDocs.ToString());
            AppendElement(xml, xeMain, "StoreInStatistics", StoreInStatistics.ToString());
            AppendElement(xml, xeMain, "DesignDetail", ((int)DesignDetail).ToString());
            // Invariant culture writes "2.5" whatever the current culture, which LoadDouble reads
            // directly.
            AppendElement(xml, xeMain, "DesignPositionX", DesignPositionX.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendElement(xml, xeMain, "DesignPositionY", DesignPositionY.ToString(System.Globalization.CultureInfo.InvariantCulture));

            XmlElement xeIds = xml.CreateElement("AssignedDocumentTypeIds");
            // Each id gets its own Id element, matching the "AssignedDocumentTypeIds/Id" path that
            // LoadFromXml selects.
            foreach (var id in AssignedDocumentTypeIds)
            {
                AppendElement(xml, xeIds, "Id", id.ToString());
            }
            xeMain.AppendChild(xeIds);

            XmlElement xeEndPoints = xml.CreateElement("EndPoints");
            // LoadFromXml reads end points back only from "EndPoints/WorkflowEndPoint", so each
            // end point's element has to bear that name.
            foreach (var ep in EndPoints)
            {
                xeEndPoints.AppendChild(ep.SaveToXml(xml));
            }
            xeMain.AppendChild(xeEndPoints);

            // Written only when present; LoadFromXml looks for an "ActivityConditionSettings"
            // element.
            if (ActivityConditionSettings != null)
            {
                xeMain.AppendChild(ActivityConditionSettings.SaveToXml(xml));
            }

            return xeMain;
        }

        /// <summary>
        /// Load the activity from an XmlNode
        /// </summary>
        public ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Only Id, Name, ActivityType and ActivitySettingsId follow the optional flag; the
            // other fields are always optional and fall back to "", false or 0 when missing.
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", true);
            ActivityType = (ActivityTypes)SettingsLoader.LoadInteger(xnMain, "ActivityType", optional);
            ActivitySettingsId = SettingsLoader.LoadGuid(xnMain, "ActivitySettingsId", optional);
            IsEnableAssignedDocumentTypes = SettingsLoader.LoadBoolean(xnMain, "IsEnableAssignedDocumentTypes", true);
            StoreBatchState = SettingsLoader.LoadBoolean(xnMain, "StoreBatchState", true);
            PreventNoDocs = SettingsLoader.LoadBoolean(xnMain, "PreventNoDocs", true);
            StoreInStatistics = SettingsLoader.LoadBoolean(xnMain, "StoreInStatistics", true);
            DesignDetail = (DesignDetails)SettingsLoader.LoadInteger(xnMain, "DesignDetail", true);
            DesignPositionX = SettingsLoader.LoadDouble(xnMain, "DesignPositionX", true);
            DesignPositionY = SettingsLoader.LoadDouble(xnMain, "DesignPositionY", true);

            // The ids are replaced only when the XML holds at least one; otherwise the list
            // already held is kept.
            var xnIds = xnMain.SelectNodes("AssignedDocumentTypeIds/Id");
            if (xnIds != null && xnIds.Count > 0)
            {
                AssignedDocumentTypeIds.Clear();
                foreach (XmlNode xnId in xnIds)
                {
                    // Parsed by the Guid constructor, so a malformed id throws whatever the
                    // optional flag says.
                    AssignedDocumentTypeIds.Add(new Guid(xnId.InnerText));
                }
            }

            // Unlike the ids, end points are always cleared, so a node with no EndPoints element
            // leaves the activity with none.
            EndPoints.Clear();
            var xnEndPoints = xnMain.SelectNodes("EndPoints/WorkflowEndPoint");
            if (xnEndPoints != null)
            {
                foreach (XmlNode xnEp in xnEndPoints)
                {
                    EndPoints.Add(new WorkflowEndPoint().LoadFromXml(xnEp, optional));
                }
            }

            var xnCondition = xnMain.SelectSingleNode("ActivityConditionSettings");
            // The condition is read only into a profile that already exists; when
            // ActivityConditionSettings is null the element is skipped, since nothing here creates
            // one.
            if (xnCondition != null && ActivityConditionSettings != null)
            {
                ActivityConditionSettings.LoadFromXml(xnCondition, optional);
            }

            return this;
        }

        /// <summary>
        /// Writes one setting as a child element whose inner text is the value, the form
        /// SettingsLoader reads back.
        /// </summary>
        private static void AppendElement(XmlDocument xml, XmlElement parent, string name, string value)
        {
            XmlElement xe = xml.CreateElement(name);
            xe.InnerText = value;
            parent.AppendChild(xe);
        }
    }
}
