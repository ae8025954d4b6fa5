/*
 * Holds the tabs of a validation form and walks them for persistence, validation and copy-paste.
 * SaveToXml nests each tab under a Tabs element inside an element named after the class.
 * LoadFromXml expects the parent of that element and rebuilds the list from scratch. Validate,
 * HasComponentId and ReplaceComponentId look only at items placed directly on a tab and at items
 * one level down inside an expander. Field lookups, removal, stored-item handling and child
 * listing are handed to each tab in order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormTemplate : IItemsCopyPaste
{
    /// <summary>
    /// Constructor.
    /// </summary>
    public ValidationFormTemplate()
    {
        // The loops below assume Tabs is not null.
        Tabs = new List<ValidationFormTab>();
    }

    public List<ValidationFormTab> Tabs { get; set; }
    
    /// <summary>
    /// Save the template to the specified XmlDocument. The xml is created as a child of a node.
    /// </summary>
    /// <param name="xml"></param>
    /// <returns></returns>
    public XmlElement SaveToXml(XmlDocument xml)
    {
        // The element is named after the runtime type, which is ValidationFormTemplate for this
        // class.
        var xnxMain = xml.CreateElement(GetType().Name);
        
        var xnxTab = xml.CreateElement("Tabs");
        xnxMain.AppendChild(xnxTab);
        
        foreach (var tab in Tabs)
        {
            xnxTab.AppendChild(tab.SaveToXml(xml));
        }
        
        return xnxMain;
    }

    public ValidationFormTemplate LoadFromXml(XmlNode xnMain, bool optional)
    {
        // The path starts at ValidationFormTemplate, so xnMain must be the node that contains the
        // template element, not the template element itself; if nothing matches, Tabs ends up
        // empty.
        XmlNodeList xnTabs = xnMain.SelectNodes("ValidationFormTemplate/Tabs/ValidationFormTab");
        // Cleared first, so loading the same template twice does not duplicate tabs.
        Tabs.Clear();
        foreach (XmlNode xn in xnTabs)
        {
            var tab = new ValidationFormTab();
            Tabs.Add(tab.LoadFromXml(xn, optional) as ValidationFormTab);
        }
        
        return this;
    }

    public ValidationFormTable GetFieldTable(string fieldName)
    {
        // Returns the first match in tab order; later tabs are not searched once one matches.
        foreach (var tab in Tabs)
        {
            var table = tab.GetFieldTable(fieldName);
            if (table != null)
            {
                return table;
            }
        }
        
        return null;
    }

    internal bool IsFieldVisible(ValidationField f)
    {
        // True as soon as any tab reports the field visible; false when there are no tabs.
        foreach (var tab in Tabs)
        {
            if (tab.IsFieldVisible(f))
            {
                return true;
            }
        }

        return false;
    }

    internal void RemoveField(ValidationField f)
    {
        foreach (var tab in Tabs)
        {
            // Each tab removes the field by name, case-insensitively, from its own items and from
            // its expanders' items.
            tab.RemoveField(f);
        }
    }

    #region Validation

    public List<ValidateResult> Validate()
    {
        var result = new List<ValidateResult>();

        foreach (var tab in Tabs)
        {
            foreach (var item in tab.Items)
            {
                // The expander itself is not validated, only its direct children; nesting deeper
                // than one expander is not visited.
                if (item is ValidationFormExpander)
                {
                    var expander = (ValidationFormExpander)item;
                    foreach (ValidationFormBaseItem childItem in expander.Items)
                    {
                        result.AddRange(childItem.Validate());
                    }
                }
                else
                {
                    result.AddRange(item.Validate());
                }
            }
        }

        return result;
    }

    public bool HasComponentId(Guid id)
    {
        foreach (var tab in Tabs)
        {
            foreach (var item in tab.Items)
            {
                if (item is ValidationFormExpander expander)
                {
                    foreach (var child in expander.Items)
                    {
                        // Only lookup buttons are asked, so no other item can match an id.
                        if (child is ValidationFormLookupButton lookupButton && (lookupButton).LookupTypeObject.HasComponentId(id))
                        {
                            return true;
                        }
                    }
                }
                else if (item is ValidationFormLookupButton button && (button).LookupTypeObject.HasComponentId(id))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public void ReplaceComponentId(Guid oldId, Guid newId)
    {
        foreach (var tab in Tabs)
        {
            foreach (var item in tab.Items)
            {
                // Same reach as HasComponentId: buttons on a tab and buttons directly inside an
                // expander.
                if (item is ValidationFormExpander)
                {
                    var expander = (ValidationFormExpander)item;
                    foreach (var child in expander.Items)
                    {
                        if (child is ValidationFormLookupButton)
                        {
                            ((ValidationFormLookupButton)child).LookupTypeObject.ReplaceComponentId(oldId, newId);
                        }
                    }
                }
                else if (item is ValidationFormLookupButton)
                {
                    ((ValidationFormLookupButton)item).LookupTypeObject.ReplaceComponentId(oldId, newId);
                }
            }
        }
    }

    public void UpdateFromStored(RulePasteLogic logic)
    {
        foreach (var tab in Tabs)
        {
            // Each tab applies the stored items using the same paste logic.
            tab.UpdateFromStored(logic);
        }
    }

    #region StoreItems

    public void StoreItems()
    {
        foreach (var tab in Tabs)
        {
            // Store and unstore are passed to each tab in turn, so a copy captures every tab's
            // referenced items.
            tab.StoreItems();
        }
    }
    
    public void UnStoreItems()
    {
        foreach (var tab in Tabs)
        {
            tab.UnStoreItems();
        }
    }

    public IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        foreach (var tab in Tabs)
        {
            // Yields each tab's children lazily in tab order; nothing runs until the result is
            // enumerated.
            foreach (var childObject in tab.GetChildComponents())
            {
                yield return childObject;
            }
        }
    }
    #endregion
    #endregion
}
