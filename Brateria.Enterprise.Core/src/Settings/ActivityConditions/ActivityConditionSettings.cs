/*
 * Holds whether an activity runs under a condition and, for the script type, the condition object
 * that does the work. The enum value and the object are meant to change together through
 * SetActivityConditionType. Saving writes the type as a number plus the object's own element, and
 * loading reads the number and then rebuilds the object from an "ActivityProcessType" child.
 * Validation, script counting and renaming, copy-paste storing and child enumeration are all
 * passed on to the object, and each does nothing when no object is set.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Core.Settings.ActivityConditions
{
    [Serializable]
    public class ActivityConditionSettings : SettingsProfile
    {
        public ActivityConditionTypes ActivityConditionType { get; set; }
        /// <summary>
        /// Always replaces the current object with a new empty one, so earlier condition settings
        /// are lost even if the same type is set again.
        /// </summary>
        public void SetActivityConditionType(ActivityConditionTypes value)
        {
            ActivityConditionType = value;
            switch (value)
            {
                case ActivityConditionTypes.None:
                    ActivityConditionTypeObject = null;
                    break;
                case ActivityConditionTypes.Script:
                    ActivityConditionTypeObject = new ActivityConditionTypeScript();
                    break;
                default:
                    // Any value other than None or Script throws, and the property has already
                    // been assigned the new value by then.
                    throw new Exception("Unknown activity condition type: " + ActivityConditionType.ToString());
            }
        }
        public ActivityProcessType ActivityConditionTypeObject { get; set; }
        /// <summary>
        /// The setter only changes the enum and does not create or clear the object. Enum.Parse
        /// throws on a name that is not defined.
        /// </summary>
        public string ActivityConditionTypeString { get { return ActivityConditionType.ToString(); } set { ActivityConditionType = (ActivityConditionTypes)Enum.Parse(typeof(ActivityConditionTypes), value); } }
        

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement eMain = xml.CreateElement("ActivityConditionSettings");

            XmlElement eActivityConditionType = xml.CreateElement("ActivityConditionType");
            // Saved as the enum's integer, so the numeric values of ActivityConditionTypes must
            // stay stable for saved settings to load back correctly.
            eActivityConditionType.InnerText = ((int)ActivityConditionType).ToString();
            eMain.AppendChild(eActivityConditionType);

            // The object is written only when a condition type is set and an object exists; with
            // None only the type element is saved.
            if (ActivityConditionType != ActivityConditionTypes.None && ActivityConditionTypeObject != null)
            {
                // LoadFromXml looks for a child named "ActivityProcessType", so the object's
                // element must carry that name to be read back.
                var xnActivityProcessType = ActivityConditionTypeObject.SaveToXml(xml);
                eMain.AppendChild(xnActivityProcessType);
            }

            return eMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Sets the enum directly and does not go through SetActivityConditionType, so no
            // object is created at this step.
            ActivityConditionType = (ActivityConditionTypes)SettingsLoader.LoadInteger(xnMain, "ActivityConditionType", optional);

            if (ActivityConditionType != ActivityConditionTypes.None)
            {
                XmlNode xnActivityProcessType = xnMain.SelectSingleNode("ActivityProcessType");
                // If the child element is missing, the object is neither created nor cleared and
                // keeps whatever it held before.
                if (xnActivityProcessType != null)
                {
                    // Creates a fresh object first so the loaded values go into a new instance of
                    // the right type.
                    SetActivityConditionType(ActivityConditionType);
                    ActivityConditionTypeObject.LoadFromXml(xnActivityProcessType, optional);
                }
            }

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            // Run through all objects and validate them
            List<ValidateResult> results = new List<ValidateResult>();

            if (ActivityConditionTypeObject != null)
            {
                results.AddRange(ActivityConditionTypeObject.Validate());
                // At this point the list holds only the object's results, so every message gets
                // the prefix, e.g. "Conditional execution: Activity condition script class cannot
                // be empty".
                foreach (ValidateResult ar in results)
                    ar.ErrString = "Conditional execution: " + ar.ErrString;
            }

            return results;
        }

        /// <summary>
        /// Returns 1 or 0 under an invariant, case-insensitive comparison, so "myscript" counts as
        /// a use of "MyScript".
        /// </summary>
        public override int HasScriptCnt(string name)
        {
            ActivityConditionTypeScript oScript = ActivityConditionTypeObject as ActivityConditionTypeScript;
            if (oScript != null && string.Equals(oScript.ScriptClass, name, StringComparison.InvariantCultureIgnoreCase))
                return 1;
            return 0;
        }

        /// <summary>
        /// Uses the same case-insensitive match as HasScriptCnt, so it renames exactly the scripts
        /// counted there.
        /// </summary>
        public override void ReplaceScript(string oldName, string newName)
        {
            ActivityConditionTypeScript oScript = ActivityConditionTypeObject as ActivityConditionTypeScript;
            if (oScript != null && string.Equals(oScript.ScriptClass, oldName, StringComparison.InvariantCultureIgnoreCase))
                oScript.ScriptClass = newName;
        }

        public override void StoreItems()
        {
            ActivityConditionTypeObject?.StoreItems();
        }
        public override void UnStoreItems()
        {
            ActivityConditionTypeObject?.UnStoreItems();
        }
        /// <summary>
        /// Script conditions are handled by ApplyScript because their own UpdateFromStored is
        /// empty. Any other object type gets the normal call.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            if (ActivityConditionTypeObject is ActivityConditionTypeScript oScript)
                oScript.ApplyScript(logic);
            else
                ActivityConditionTypeObject?.UpdateFromStored(logic);
        }
        /// <summary>
        /// Lazy iterator: it yields nothing when no object is set, and otherwise yields the
        /// object's children as it reaches them.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (ActivityConditionTypeObject != null)
            {
                foreach (var output in ActivityConditionTypeObject.GetChildComponents())
                {
                    yield return output;
                }
            }
        }
    }
}
