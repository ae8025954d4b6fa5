/*
 * A named rule that can be switched on or off and whose root pattern tree decides whether an
 * import item matches. MatchToRule passes the item, the progress sink and the currently loaded
 * configuration id to that root. Validation, migration, copy-paste storage and component-id
 * lookups are all forwarded to the same root. Saving writes the base profile, description,
 * application, pattern and Enabled flag, and loading rebuilds the root as a RulePattern for the
 * loaded application.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Core.Settings;

[Serializable]
public class RuleSettings : SettingsProfile, IMigrate, IRuleSettings
{
    public RuleSettings()
    {
        // Each new rule gets a fresh Guid identity and a placeholder name.
        Id = Guid.NewGuid();
        Name = "<New Rule>";
    }

    public RuleSettings(Applications app)
    {
        RuleApplication = app;

        // The starting expression is an And root holding one Match child whose MatchObject is
        // ".*", and both nodes are tied to the rule's application.
        Pattern = new RulePattern(RuleApplication) { MatchLogic = MatchLogic.And };
        Pattern.Patterns.Add(
            new RulePattern(RuleApplication) {MatchLogic = MatchLogic.Match, MatchObject = ".*"}
        );
    }

    [ConfigurationHelp("Configuration area in which this rule is evaluated.")]
    public Applications RuleApplication { get; set; }

    [ConfigurationHelp("Enables evaluation of this rule. Disabled rules are skipped.")]
    public bool Enabled { get; set; }

    [ConfigurationHelp("Human-readable explanation of the rule's purpose.")]
    public string Description { get; set; }

    [ConfigurationHelp("Root expression evaluated by this rule. Nested patterns combine Match, And, Or and Not expressions.")]
    public BasePattern Pattern { get; set; }

    public bool MatchToRule(IImportInfo info, IProgress<Common.Structures.ProgressMessage> progress, CancellationToken ct,
        IDocumentProcess docProcess)
    {
        return Pattern.IsMatch(info, true, progress, ct, Global.LoadedConfigId, docProcess);
    }

    public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
    {
        // The element is named after the runtime type's full name rather than a fixed tag, so a
        // derived class saves under its own name.
        var xmlMain = xml.CreateElement(GetType().FullName);

        xmlMain = SaveBaseToXml(xml, xmlMain);

        var main = xml.CreateElement("Description");
        main.InnerText = Description;
        xmlMain.AppendChild(main);

        main = xml.CreateElement("RuleApplication");
        main.InnerText = ((int) RuleApplication).ToString();
        xmlMain.AppendChild(main);

        // LoadFromXml later looks for this element under the name "Pattern".
        xmlMain.AppendChild(Pattern.SaveToXml(xml));

        main = xml.CreateElement("Enabled");
        main.InnerText = Enabled.ToString();
        xmlMain.AppendChild(main);

        return xmlMain;
    }

    public override ISettingsObject LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
    {
        LoadBaseToXml(xnMain);

        Enabled = SettingsLoader.LoadBoolean(xnMain, "Enabled", optional);
        Description = SettingsLoader.LoadString(xnMain, "Description", optional);
        // RuleApplication has to be read before the root is built, because the new RulePattern and
        // every nested child it loads take their application from this value.
        RuleApplication = (Applications) SettingsLoader.LoadInteger(xnMain, "RuleApplication", optional);

        // The root is always recreated as a RulePattern, which replaces whatever Pattern held
        // before, including any tree built by a constructor.
        Pattern = new RulePattern(RuleApplication);
        Pattern.LoadFromXml(xnMain.SelectSingleNode("Pattern"), optional);

        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var result = new List<ValidateResult>();
        // A disabled rule returns an empty list, so problems in its pattern tree are not reported
        // until it is enabled.
        if (Enabled)
        {
            if (Pattern != null)
                result.AddRange(Pattern.Validate());

            // Each result is tagged with the type "Rule" and this rule's name, so a merged list
            // shows which rule each problem came from.
            foreach (var r in result)
                r.ObjectTypeString = "Rule";

            foreach (var r in result)
                r.ObjectName = Name;
        }

        return result;
    }

    public override void Migrate(ConfigMigration migration)
    {
        // The base profile is migrated first, then the pattern tree.
        base.Migrate(migration);

        Pattern.Migrate(migration);
    }

    public override void StoreItems()
    {
        // This forwarder, like Migrate, UnStoreItems, UpdateFromStored and the component-id
        // methods, calls Pattern without a null check. Pattern must therefore be set; only
        // Validate and GetChildComponents allow it to be null.
        Pattern.StoreItems();
    }

    public override void UnStoreItems()
    {
        Pattern.UnStoreItems();
    }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
        Pattern.UpdateFromStored(logic);
    }

    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        // Components of the base profile come first, then those of the pattern tree.
        foreach (var response in base.GetChildComponents())
            yield return response;

        if (Pattern != null)
        {
            foreach (var pattern in Pattern.GetChildComponents())
                yield return pattern;
        }
    }

    public override bool HasComponentId(Guid id)
    {
        return Pattern.HasComponentId(id);
    }

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        Pattern.ReplaceComponentId(oldId, newId);
    }
}
