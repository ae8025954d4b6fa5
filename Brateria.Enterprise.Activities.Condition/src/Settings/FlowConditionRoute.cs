/*
 * Describes one outgoing route of a flow condition: its Id, names, description, condition type and
 * the settings object that goes with that type. UpdateFlowConditionType keeps the type and the
 * settings object in step, and both the string setter and XML loading go through it. Validation,
 * script-name lookup and renaming, and copy-paste calls are forwarded to the settings object, with
 * script routes handled separately on paste.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Condition.Settings.ConditionTypes;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Condition.Settings;

[Serializable]
public class FlowConditionRoute : IItemsCopyPaste
{
    /// <summary>
    /// Every new route gets a fresh Id; LoadFromXml then replaces it with the saved one.
    /// </summary>
    public FlowConditionRoute()
    {
        Id = Guid.NewGuid();
    }
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public FlowConditionTypes FlowConditionType { get; set; } //enum
    /// <summary>
    /// Setting the same type is a no-op that keeps the existing settings; a different type discards
    /// them. Example: switching ExtractionField to Script replaces the field settings with an empty
    /// FlowConditionTypeScript.
    /// </summary>
    public void UpdateFlowConditionType(FlowConditionTypes type)
    {
        if (type == FlowConditionType)
            return;

        FlowConditionType = type;
        FlowConditionTypeObject = type switch
        {
            FlowConditionTypes.None => null,
            FlowConditionTypes.ExtractionField => new FlowConditionTypeField(),
            FlowConditionTypes.Script => new FlowConditionTypeScript(),
            _ => throw new Exception("Unknown activity condition type: " + type.ToString())
        };
    }
    /// <summary>
    /// Expected to match FlowConditionType (null for None); UpdateFlowConditionType keeps the two
    /// in step, whereas direct assignment does not change the type.
    /// </summary>
    public ActivityProcessType FlowConditionTypeObject { get; set; }

    /// <summary>
    /// The setter goes through UpdateFlowConditionType, so a new type replaces FlowConditionTypeObject. Enum.Parse
    /// throws on a name that is not an enum member.
    /// </summary>
    public string ActivityConditionTypeString
    {
        get { return FlowConditionType.ToString(); }
        set { UpdateFlowConditionType((FlowConditionTypes)Enum.Parse(typeof(FlowConditionTypes), value)); }
    }

    /// <summary>
    /// The type is stored as its integer value, and the settings element is appended only for types
    /// other than None.
    /// </summary>
    public XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain;
        XmlElement xe;

        xnMain = xml.CreateElement("FlowConditionRoute");

        xe = xml.CreateElement("FlowConditionType");
        xe.InnerText = ((int)FlowConditionType).ToString();
        xnMain.AppendChild(xe);

        xe = xml.CreateElement("Name");
        xe.InnerText = Name;
        xnMain.AppendChild(xe);

        xe = xml.CreateElement("DisplayName");
        xe.InnerText = DisplayName;
        xnMain.AppendChild(xe);

        xe = xml.CreateElement("Description");
        xe.InnerText = Description;
        xnMain.AppendChild(xe);

        xe = xml.CreateElement("Id");
        xe.InnerText = Id.ToString();
        xnMain.AppendChild(xe);

        if (FlowConditionType != FlowConditionTypes.None)
        {
            xnMain.AppendChild(FlowConditionTypeObject.SaveToXml(xml));
        }

        return xnMain;
    }

    public FlowConditionRoute LoadFromXml(XmlNode xnMain, bool optional)
    {
        // The type is read first, so UpdateFlowConditionType creates the matching settings object
        // before its data is loaded from the ActivityProcessType child below.
        UpdateFlowConditionType((FlowConditionTypes)(SettingsLoader.LoadInteger(xnMain, "FlowConditionType", optional)));
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        DisplayName = SettingsLoader.LoadString(xnMain, "DisplayName", optional);
        Description = SettingsLoader.LoadString(xnMain, "Description", optional);
        Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
        if (FlowConditionType != FlowConditionTypes.None)
        {
            FlowConditionTypeObject.LoadFromXml((xnMain.SelectSingleNode("ActivityProcessType")),optional);
        }

        return this;
    }

    /// <summary>
    /// Prefixes each message with "Conditional execution: "; FlowConditionSettings then adds the
    /// route name in front.
    /// </summary>
    public List<ValidateResult> Validate()
    {
        List<ValidateResult> results = new List<ValidateResult>();

        if (FlowConditionTypeObject != null)
        {
            results.AddRange(FlowConditionTypeObject.Validate());
            foreach (var res in results)
                res.ErrString = "Conditional execution: " + res.ErrString;
        }

        return results;
    }

    //check for script existance
    public int HasScriptCnt(string name)
    {
        // Returns 1 or 0 so that FlowConditionSettings can total the uses of a script across
        // routes; the name comparison ignores case.
        if (FlowConditionType == FlowConditionTypes.Script &&
            (FlowConditionTypeObject as FlowConditionTypeScript).ScriptClass.Equals(name,StringComparison.InvariantCultureIgnoreCase))
            return 1;
        return 0;
    }

    //replace script
    public void ReplaceScript(string oldName, string newName)
    {
        // The rename applies only to a script route whose class name matches oldName, ignoring
        // case.
        if (FlowConditionType == FlowConditionTypes.Script &&
            (FlowConditionTypeObject as FlowConditionTypeScript).ScriptClass.Equals(oldName,StringComparison.InvariantCultureIgnoreCase))
            (FlowConditionTypeObject as FlowConditionTypeScript).ScriptClass = newName;
    }
    //Supports copy-paste
        public void StoreItems()
        {
            FlowConditionTypeObject?.StoreItems();
        }

        public void UnStoreItems()
        {
            FlowConditionTypeObject?.UnStoreItems();
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {

            // A script route recreates its script document from the stored text; other types
            // update from their snapshots.
            if (FlowConditionType == FlowConditionTypes.Script)
                (FlowConditionTypeObject as FlowConditionTypeScript).ApplyScript(logic);
            else
                FlowConditionTypeObject?.UpdateFromStored(logic);
        }

        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (FlowConditionTypeObject != null)
            {
                foreach (var item in FlowConditionTypeObject.GetChildComponents())
                {
                    yield return item;
                }
            }
        }

        public bool HasComponentId(Guid id)
        {
            // A route without a settings object (type None) contains no component id.
            return FlowConditionTypeObject?.HasComponentId(id) == true;
        }

        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            FlowConditionTypeObject?.ReplaceComponentId(oldId, newId);
        }
}
