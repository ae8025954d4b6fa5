/*
 * Configures conversion through a script class in the script store's "Conversion" folder. The
 * class name is saved to and loaded from XML and validated. For copy-paste, StoreItems captures
 * the script's text and UpdateFromStored writes it back according to the paste rule.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Scripting;
namespace Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
[Serializable]
public class ScriptSettings : TypeSettings
{
	public const string FolderName = "Conversion";

	public const string DefaultName = "SampleConversion";

	public string ScriptClass { get; set; }

	public override XmlElement SaveToXml(XmlDocument xml)
	{
		XmlElement xmlElement = base.SaveToXml(xml);
		XmlElement xmlElement2 = xml.CreateElement("ScriptClass");
		xmlElement2.InnerText = ScriptClass;
		xmlElement.AppendChild(xmlElement2);
		return xmlElement;
	}

	public override TypeSettings LoadFromXml(XmlNode xnMain, bool optional)
	{
		base.LoadFromXml(xnMain, optional);
		ScriptClass = SettingsLoader.LoadString(xnMain, "ScriptClass", optional);
		return this;
	}

	public override List<ValidateResult> Validate(List<Guid> parentIds)
	{
		List<ValidateResult> list = new List<ValidateResult>();
		if (string.IsNullOrWhiteSpace(ScriptClass))
		{
			list.Add(new ValidateResult("Conversion script class cannot be empty"));
		}
		// The script-class check runs only when the executing assembly is the designer; the
		// empty-name check always runs.
		if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
		{
			string scriptClassValidationError = ScriptHandler.GetScriptClassValidationError(ScriptClass, "Conversion", true);
			if (scriptClassValidationError != null)
			{
				list.Add(new ValidateResult(scriptClassValidationError, ValidateResult.Weights.Error));
			}
		}
		return list;
	}

	public string? StoredScript { get; set; }

	public override void StoreItems()
	{
		// Snapshots the script's current text so it travels with the copied settings; UnStoreItems
		// drops it.
		StoredScript = ScriptHandler.DocumentLoadAndGetText(ScriptClass, "Conversion", "", true, true);
	}

	public override void UnStoreItems()
	{
		StoredScript = null;
	}

	public override void UpdateFromStored(RulePasteLogic itemLogic)
	{
		switch (itemLogic)
		{
		case RulePasteLogic.Keep:
			ScriptHandler.AddDocument("Conversion", ScriptClass, StoredScript, false, true);
			break;
		case RulePasteLogic.Duplicate:
			// Duplicate adopts the name AddDocument returns, so these settings point at the new
			// copy. A rule value other than the three listed leaves the store untouched.
			ScriptClass = ScriptHandler.AddDocument("Conversion", ScriptClass, StoredScript, true, true);
			break;
		case RulePasteLogic.Overwrite:
			ScriptHandler.OverwriteDocument("Conversion", ScriptClass, StoredScript);
			break;
		}
	}
}
