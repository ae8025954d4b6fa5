/*
 * Extraction profile settings, stored as XML, that hold local fields and an optional parent
 * profile whose fields are inherited. ExtractionFieldsAll merges the parent chain with the local
 * fields on first access and caches the result until ResetExtractionFieldsAll clears it. A parent
 * is resolved by id through the static GetExtractionSettings event, unless StoreItems has captured
 * a parent instance. StoreItems, UpdateFromStored and UnStoreItems work together for copy and
 * paste: StoreItems captures the script text, field items and parent; UpdateFromStored re-creates
 * or removes the script according to the paste logic; UnStoreItems releases the captured state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

#nullable disable
namespace Brateria.Enterprise.Activities.Extraction.Settings
{
  [Serializable]
  public class ExtractionSettings : 
    SettingsProfile,
    IExtractionSettings,
    IGuidIdentified,
    IScriptObject
  {
    public const string FolderName = "Extraction";
    public const string DefaultName = "SampleExtraction";
    private Guid _parentProfileId;
    /// <summary>
    /// Cache for ExtractionFieldsAll. Null means it has not been built yet.
    /// </summary>
    private List<IExtractionField> _extractionFieldsAll;

    public ExtractionSettings() => this.ExtractionFields = new List<IExtractionField>();

    [ConfigurationHelp("Identifier of the parent extraction profile whose fields are inherited. Local fields with the same name override inherited fields.")]
    public Guid ParentProfileId
    {
      get => this._parentProfileId;
      set
      {
        // An empty guid is ignored, so this setter cannot clear the parent. The ParentProfile
        // setter writes the field directly and can clear it.
        if (value.Equals(Guid.Empty))
          return;
        this._parentProfileId = value;
      }
    }

    public IExtractionSettings ParentProfile
    {
      get
      {
        // A parent captured by StoreItems takes precedence over lookup by id. The lookup invokes
        // the static event, so a handler must be attached whenever a non-empty id is set.
        if (this.StoredParentProfile != null)
          return this.StoredParentProfile;
        return this._parentProfileId.Equals(Guid.Empty) ? null : ExtractionSettings.GetExtractionSettings(this._parentProfileId);
      }
      set
      {
        // A non-null value must implement IGuidIdentified, or the cast throws.
        this._parentProfileId = value == null ? Guid.Empty : ((IGuidIdentified) value).Id;
      }
    }

    public List<IExtractionField> ExtractionFields { get; set; }

    public List<IExtractionField> ExtractionFieldsAll
    {
      get
      {
        // The list is built once, so later edits to local or parent fields are not seen until
        // ResetExtractionFieldsAll is called.
        if (this._extractionFieldsAll == null)
          this._extractionFieldsAll = this.LoadAllExtractionFields();
        return this._extractionFieldsAll;
      }
    }

    public string NameNoScriptUpdate
    {
      set
      {
        // The name changes only to a valid script class name that is not already taken. Any other
        // value is dropped without notice.
        if (!ScriptHandler.IsValidClassName(value) || ScriptHandler.ClassNameExists(value))
          return;
        this.Name = value;
      }
    }

    [ConfigurationHelp("Retains locator execution results so they can be reused or inspected after extraction.")]
    public bool IsRetainExecutedLocators { get; set; }

    public static event Func<Guid, IExtractionSettings> GetExtractionSettings;

    public static event Action<SettingsProfile, bool> AddProfileGlobal;

    public static event Action<SettingsProfile> ReplaceProfileGlobal;

    public void ResetExtractionFieldsAll() => this._extractionFieldsAll = null;

    public override XmlElement SaveToXml(XmlDocument xml)
    {
      // The element is named after the runtime type's full name. Only local fields are written
      // under Fields; inherited fields are not.
      XmlElement element = xml.CreateElement(this.GetType().FullName);
      element = this.SaveBaseToXml(xml, element);
      XmlElement parentProfileIdElement = xml.CreateElement("ParentProfileId");
      parentProfileIdElement.InnerText = this.ParentProfileId.ToString();
      element.AppendChild(parentProfileIdElement);
      XmlElement retainExecutedLocatorsElement = xml.CreateElement("IsRetainExecutedLocators");
      retainExecutedLocatorsElement.InnerText = this.IsRetainExecutedLocators.ToString();
      element.AppendChild(retainExecutedLocatorsElement);
      XmlNode child = xml.CreateElement("Fields");
      element.AppendChild(child);
      foreach (IExtractionField extractionField in this.ExtractionFields)
        child.AppendChild(extractionField.SaveToXml(xml));
      return element;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
      // ParentProfileId goes through its setter, so a loaded empty guid leaves the current id in
      // place. Local fields are cleared and then rebuilt, one new ExtractionField for each
      // Fields/Field node.
      this.LoadBaseToXml(xnMain);
      this.IsRetainExecutedLocators = SettingsLoader.LoadBoolean(xnMain, "IsRetainExecutedLocators", optional);
      this.ParentProfileId = SettingsLoader.LoadGuid(xnMain, "ParentProfileId", optional);
      XmlNodeList xmlNodeList = xnMain.SelectNodes("Fields/Field");
      this.ExtractionFields.Clear();
      foreach (XmlNode xnField in xmlNodeList)
      {
        ExtractionField extractionField = new ExtractionField();
        this.ExtractionFields.Add(extractionField.LoadFromXml(xnField, optional));
      }
      return this;
    }

    public override List<ValidateResult> Validate()
    {
      List<ValidateResult> validateResultList = new List<ValidateResult>();
      // The script class check runs only in the designer, but field validation always runs.
      if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
      {
        string scriptClassValidationError = ScriptHandler.GetScriptClassValidationError(this.Name, "Extraction");
        if (scriptClassValidationError != null)
          validateResultList.Add(new ValidateResult(scriptClassValidationError));
      }
      foreach (IExtractionField extractionField in this.ExtractionFields)
        validateResultList.AddRange(extractionField.Validate(null));
      return validateResultList;
    }

    public List<IExtractionField> LoadAllExtractionFields()
    {
      List<IExtractionField> allFields = new List<IExtractionField>();
      // Walks the parents nearest first and reads each profile back to front, adding a name only
      // if it has not been seen (case-insensitive). Nearer profiles therefore override farther
      // ones, and within one profile the later of two duplicates wins.
      for (IExtractionSettings extractionSettings = this.ParentProfile; extractionSettings != null; extractionSettings = extractionSettings.ParentProfile)
      {
        for (int index = extractionSettings.ExtractionFields.Count - 1; index >= 0; --index)
        {
          if (!allFields.Any<IExtractionField>(p => p.Name.Equals(extractionSettings.ExtractionFields[index].Name, StringComparison.InvariantCultureIgnoreCase)))
            allFields.Add(extractionSettings.ExtractionFields[index]);
        }
      }
      // A local field that CompareField finds equal to the inherited one of the same name is
      // removed from ExtractionFields itself, so this method changes the local settings. For
      // example, if the parent has "Total" and the local "Total" is identical, the local copy is
      // dropped.
      List<IExtractionField> unchangedLocalFields = new List<IExtractionField>();
      foreach (IExtractionField field in this.ExtractionFields)
      {
        IExtractionField f = allFields.FirstOrDefault<IExtractionField>(p => p.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase));
        if (f != null && f.CompareField(field))
          unchangedLocalFields.Add(field);
      }
      unchangedLocalFields.ForEach(p => this.ExtractionFields.Remove(p));
      // Each remaining local field replaces the inherited field of the same name, moving to the
      // end of the list. A local field with a new name is simply appended.
      foreach (IExtractionField field in this.ExtractionFields)
      {
        IExtractionField f = allFields.FirstOrDefault<IExtractionField>(p => p.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase));
        if (f != null)
        {
          allFields.Remove(f);
          allFields.Add(field);
        }
        else
          allFields.Add(field);
      }
      return allFields;
    }

    public string StoredScript { get; set; }

    internal IExtractionSettings StoredParentProfile { get; set; }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
      // The foreach casts each field to ExtractionField, so every local field must be that class.
      foreach (ExtractionField extractionField in this.ExtractionFields)
        extractionField.UpdateFromStored(logic);
      if (!string.IsNullOrWhiteSpace(this.StoredScript))
      {
        // Keep and Duplicate both add the document and differ only in the fourth argument;
        // Overwrite replaces the document text. Any other value does nothing. With no stored
        // script, the document named after this profile is removed.
        switch (logic)
        {
          case RulePasteLogic.Keep:
            ScriptHandler.AddDocument("Extraction", this.Name, this.StoredScript, false, true);
            break;
          case RulePasteLogic.Duplicate:
            ScriptHandler.AddDocument("Extraction", this.Name, this.StoredScript, true, true);
            break;
          case RulePasteLogic.Overwrite:
            ScriptHandler.OverwriteDocument("Extraction", this.Name, this.StoredScript);
            break;
        }
      }
      else
        ScriptHandler.DocumentRemove(this.Name);
    }

    public override void StoreItems()
    {
      // The parent is resolved once more and stored as well, and its own StoreItems call is made
      // too.
      this.StoredScript = ScriptHandler.DocumentLoadAndGetText(this.Name, "Extraction", "", false, true);
      foreach (ExtractionField extractionField in this.ExtractionFields)
        extractionField.StoreItems();
      if (this.ParentProfile == null)
        return;
      this.StoredParentProfile = this.ParentProfile;
      this.StoredParentProfile.StoreItems();
    }

    public override void UnStoreItems()
    {
      this.StoredScript = null;
      foreach (ExtractionField extractionField in this.ExtractionFields)
        extractionField.UnStoreItems();
      // The captured parent's stored state is cleared before the reference is dropped, so
      // ParentProfile goes back to resolving by id.
      this.StoredParentProfile?.UnStoreItems();
      this.StoredParentProfile = null;
    }

    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
      // This is an iterator, so StoredParentProfile is read only when the sequence is enumerated.
      // The parent is yielded only when it is a non-default SettingsProfile, followed by each
      // field's child components.
      if (this.StoredParentProfile is SettingsProfile storedParentProfile && !storedParentProfile.IsDefault)
        yield return storedParentProfile;
      foreach (ExtractionField field in this.ExtractionFields)
      {
        foreach (IItemsCopyPaste childComponent in field.GetChildComponents())
          yield return childComponent;
      }
    }

    public override bool HasComponentId(Guid id)
    {
      // Matches either the parent id or the locator id of any local field.
      return this.ParentProfileId == id || this.ExtractionFields.Any<IExtractionField>(p => p.LocatorId.Equals(id));
    }

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
      // The ParentProfileId setter ignores an empty newId, so the old parent id stays.
      if (this.ParentProfileId == oldId)
        this.ParentProfileId = newId;
      foreach (IExtractionField extractionField in this.ExtractionFields)
      {
        if (extractionField.LocatorId.Equals(oldId))
        {
          // LocatorFieldId is saved before LocatorId is assigned and then written back, so the new
          // locator keeps the same field id. The as casts require each matching field to be an
          // ExtractionField.
          Guid locatorFieldId = (extractionField as ExtractionField).LocatorFieldId;
          extractionField.LocatorId = newId;
          (extractionField as ExtractionField).LocatorFieldId = locatorFieldId;
        }
      }
    }
  }
}
