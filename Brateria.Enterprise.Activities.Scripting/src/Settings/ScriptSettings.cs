/*
 * Settings profile for a script activity that ties the profile name to a script document managed
 * by ScriptHandler. In the designer, assigning a valid class name renames the existing document
 * or, on first assignment outside loading, creates one from a default template; elsewhere, or
 * while StoredScript is set, the name is simply stored. The error flag, set directly or implied by
 * the name DisabledError, chooses between the Activities and Error folders and templates.
 * StoreItems, UnStoreItems and UpdateFromStored carry the script text along when a profile is
 * copied and pasted.
 */
using System;
using System.Xml;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Activities.Scripting.Settings;

using System.Collections.Generic;

[Serializable]
public class ScriptSettings : SettingsProfile, IScriptObject
{
    public const string FolderName = "Activities";
    public const string DefaultName = "SampleActivity";

    public const string FolderNameError = "Error";
    public const string DefaultNameError = "SampleActivityError";

    private bool _isLoading;

    public ScriptSettings()
    {
        Properties = [];
    }

    private string ScriptFolderName => IsError ? FolderNameError : FolderName;
    private string ScriptDefaultName => IsError ? DefaultNameError : DefaultName;

    private static bool IsDisabledErrorName(string name)
    {
        return string.Equals(name, "DisabledError", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A new or current name of DisabledError, in any letter case, forces the Error folder even
    /// while IsError is still false.
    /// </summary>
    private string GetScriptFolderName(string name)
    {
        if (IsDisabledErrorName(name) || IsDisabledErrorName(Name ?? ""))
        {
            return FolderNameError;
        }

        return IsError ? FolderNameError : FolderName;
    }

    private string GetScriptDefaultName(string name)
    {
        if (IsDisabledErrorName(name) || IsDisabledErrorName(Name ?? ""))
        {
            return DefaultNameError;
        }

        return IsError ? DefaultNameError : DefaultName;
    }

    public override string Name
    {
        set
        {
            // Outside the designer, or while a copied script is held, no document is created or
            // renamed and the value is stored without validation.
            if (Global.ExecutingAssembly != ExecutingAssembly.Designer || StoredScript != null)
            {
                base.Name = value;
                return;
            }

            // An invalid class name is dropped silently and the previous name stays in place.
            var valid = ScriptHandler.IsValidClassName(value);

            if (valid)
            {
                // If an existing (non-empty) name is changing, rename the script document first.
                if (!string.IsNullOrEmpty(Name) && !Name.Equals(value))
                {
                    ScriptHandler.UpdateDocumentName(Name, value, GetScriptFolderName(value));
                }

                // A default script document is only created on first assignment outside of loading.
                if (Name == null && !_isLoading)
                {
                    ScriptHandler.AddDocumentDefault(value, GetScriptFolderName(value), GetScriptDefaultName(value));
                }

                base.Name = value;
                return;
            }
        }
    }

    [ConfigurationHelpAttribute("Marks the profile as an error-handling activity script. This is set by the default profile and determines the script folder and template.")]
    public bool IsError { get; set; }

    [ConfigurationHelpAttribute("Custom name/value properties supplied to the activity script. Enable Encrypt on an item when its value contains a secret.")]
    public List<ActivityScriptProperty> Properties { get; set; }

    /// <summary>
    /// Sets the name without creating or renaming any script document, though invalid class names
    /// are still ignored.
    /// </summary>
    public string NameNoScriptUpdate
    {
        set
        {
            if (ScriptHandler.IsValidClassName(value))
            {
                base.Name = value;
            }
        }
    }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // The element is named after the runtime type, and the Properties/ActivityScriptProperty
        // layout matches the path LoadFromXml selects.
        var xnMain = xml.CreateElement(GetType().FullName);

        xnMain = SaveBaseToXml(xml, xnMain);

        var xnCurrent = xml.CreateElement("IsError");
        xnCurrent.InnerText = IsError.ToString();
        xnMain.AppendChild(xnCurrent);

        var xnProperties = xml.CreateNode(XmlNodeType.Element, "Properties", "");
        xnMain.AppendChild(xnProperties);

        foreach (var prop in Properties)
        {
            xnProperties.AppendChild(prop.SaveToXml(xml));
        }

        return xnMain;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        // Name assignments during loading must not create default script documents.
        _isLoading = true;

        base.LoadBaseToXml(xnMain);

        IsError = SettingsLoader.LoadBoolean(xnMain, "IsError", optional);

        // A profile named DisabledError is treated as an error script even if the stored flag is
        // false or absent.
        if (!IsError && IsDisabledErrorName(Name))
        {
            IsError = true;
        }

        var xnProps = xnMain.SelectNodes("Properties/ActivityScriptProperty");
        // Cleared first so that loading into an existing profile replaces its properties rather
        // than appending to them.
        Properties.Clear();
        foreach (XmlNode xnProp in xnProps)
        {
            var xn = new ActivityScriptProperty();
            Properties.Add(xn.LoadFromXml(xnProp, optional));
        }

        _isLoading = false;

        return this;
    }


    public override List<ValidateResult> Validate()
    {
        var results = base.Validate();

        if (Global.ExecutingAssembly != ExecutingAssembly.Designer)
        {
            return results;
        }

        // Only the designer asks ScriptHandler for a class validation message for this name and
        // folder; a non-null message becomes an Error result.
        string? message = ScriptHandler.GetScriptClassValidationError(Name, ScriptFolderName, true);
        if (message != null)
        {
            results.Add(new ValidateResult(message, ValidateResult.Weights.Error));
        }

        return results;
    }

    public string? StoredScript { get; set; }

    public override void StoreItems()
    {
        // While StoredScript is set, the Name setter leaves documents alone.
        StoredScript = ScriptHandler.DocumentLoadAndGetText(Name, ScriptFolderName, "", true, true);
    }

    public override void UnStoreItems()
    {
        StoredScript = null;
    }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
        switch (logic)
        {
            case RulePasteLogic.Keep:
                // Keep and Duplicate both add the stored text as a document and differ only in the
                // fourth argument; the returned name is applied without a further document update.
                // Overwrite replaces the same-named document's text and keeps Name.
                NameNoScriptUpdate = ScriptHandler.AddDocument(ScriptFolderName, Name, StoredScript, false, true)!;
                break;
            case RulePasteLogic.Duplicate:
                NameNoScriptUpdate = ScriptHandler.AddDocument(ScriptFolderName, Name, StoredScript, true, true)!;
                break;
            case RulePasteLogic.Overwrite:
                ScriptHandler.OverwriteDocument(ScriptFolderName, Name, StoredScript);
                break;
        }
    }
}
