/*
 * Holds the settings of a flow condition step: a description and the ordered list of routes that
 * Conditionhandler tests in that order. XML saving keeps the route order and loading restores it,
 * adding two default routes named Yes and No when the XML has none. Validation, copy-paste calls,
 * component-id checks and script lookups are passed to every route, and their results are
 * combined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Activities.Condition.Settings;

[Serializable]
public class FlowConditionSettings : SettingsProfile
{
    [ConfigurationHelp("Outgoing workflow routes and the conditions that select each route.")]
    public List<FlowConditionRoute> Routes { get; set; } = new List<FlowConditionRoute>();
    [ConfigurationHelp("Human-readable explanation of the workflow condition and its routing purpose.")]
    public string Description { get; set; }

    #region Saving and loading to xml

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain;
        XmlElement xe;

        // The root element is named after the full type name, and the routes are written in list
        // order, which is the order they are tested in.
        xnMain = xml.CreateElement(GetType().FullName);

        xnMain = SaveBaseToXml(xml, xnMain);

        xe = xml.CreateElement("Description");
        xe.InnerText = Description;
        xnMain.AppendChild(xe);

        xe = xml.CreateElement("Routes");
        foreach (var item in Routes)
        {
            xe.AppendChild(item.SaveToXml(xml));
        }
        xnMain.AppendChild(xe);

        return xnMain;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        LoadBaseToXml(xnMain);
        Description = SettingsLoader.LoadString(xnMain, "Description", optional);

        XmlNodeList nlSource = xnMain.SelectNodes("Routes/FlowConditionRoute");
        // Clearing first means that loading into an existing object replaces its routes instead of
        // appending to them.
        Routes.Clear();
        foreach (XmlNode xn in nlSource)
        {
            var item = new FlowConditionRoute();
            Routes.Add(item.LoadFromXml(xn, optional));
        }

        // Applies also when the Routes element exists but is empty; each default route gets a
        // fresh Id and the default condition type.
        if (!Routes.Any())
        {
            Routes.Add(new FlowConditionRoute() { Name="Yes", DisplayName="Y"});
            Routes.Add(new FlowConditionRoute() { Name="No",  DisplayName="N"});
        }

        return this;
    }
    #endregion
    public override List<ValidateResult> Validate()
    {
        List<ValidateResult> results = new List<ValidateResult>();
        foreach (FlowConditionRoute route in Routes)
        {
            var routeResults = route.Validate();
            foreach (var res in routeResults)
            {
                // Example: a failing rule on route "Yes" reads "Yes: Conditional execution:
                // Extractionfield validation rule must be set".
                res.ErrString = route.Name + ": " + res.ErrString;
                results.Add(res);
            }
        }
        return results;
    }

    #region Copy-paste support

    public override void UpdateFromStored(RulePasteLogic logic)
    {
        foreach (var route in Routes)
            route.UpdateFromStored(logic);
    }

    public override void StoreItems()
    {
        foreach(var route in Routes)
            route.StoreItems();
    }

    public override void UnStoreItems()
    {
        foreach (var route in Routes)
            route.UnStoreItems();
    }

    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        // Base components come first, followed by the children of each route in route order.
        foreach (var item in base.GetChildComponents())
        {
            yield return item;
        }

        foreach (var route in Routes)
        {
            foreach (var item in route.GetChildComponents())
            {
                yield return item;
            }
        }
    }

    public override bool HasComponentId(Guid id)
    {
        return Routes.Any(p => p.HasComponentId(id));
    }

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        Routes.ForEach(p => p.ReplaceComponentId(oldId, newId));
    }
    #endregion

    //check for script existance
    public override int HasScriptCnt(string name)
    {
        // Sums the per-route counts; two script routes both naming "Check" (in any case) give 2.
        int cnt = 0;
        foreach (var route in Routes)
            cnt += route.HasScriptCnt(name);
        return cnt;
    }

    //replace script
    public override void ReplaceScript(string oldName, string newName)
    {
        Routes.ForEach(p => p.ReplaceScript(oldName, newName));
    }
}
