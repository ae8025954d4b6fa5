/*
 * A node in a rule's condition tree that adds to BasePattern the application it reads from and a
 * selector for what it evaluates. Setting PatternType creates the matching type object and stores
 * it in PatternTypeObject, which keeps the two in step. Loading restores both values, runs the
 * base loader, then rebuilds each nested Pattern child as a RulePattern with this node's
 * application, so a whole tree loads recursively.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings.PatternTypes;

namespace Brateria.Enterprise.Core.Settings;

[Serializable]
public class RulePattern : BasePattern
{
    private RulePatternTypes _patternType;

    public RulePattern()
    {
    }

    public RulePattern(Applications app)
    {
        PatternApplication = app;
    }

    public override string PatternTypeString
    {
        get => PatternType.ToString();
        // Enum.Parse here matches member names case-sensitively and throws ArgumentException for
        // an unknown name, which leaves the current type unchanged.
        set => PatternType = (RulePatternTypes) Enum.Parse(typeof(RulePatternTypes), value);
    }

    [ConfigurationHelp("Indicates whether this rule pattern evaluates file-import data or mail-import data.")]
    public Applications PatternApplication { get; set; }

    [ConfigurationHelp("Selects the source data or specialised condition evaluated by this rule node, such as sender, subject, filename, PDF state, locator, or script.")]
    public RulePatternTypes PatternType
    {
        get => _patternType;

        set
        {
            // An unchanged value returns early, so the existing PatternTypeObject and whatever it
            // holds are kept instead of being replaced by a fresh one.
            if (_patternType == value) return;

            _patternType = value;

            PatternTypeSimple type;
            switch (_patternType)
            {
                case RulePatternTypes.Locator:
                    type = new PatternTypeLocator();
                    break;

                case RulePatternTypes.PdfProtected:
                    type = new PatternTypePdfType(PatternTypePdfTypes.Protected);
                    break;

                case RulePatternTypes.PdfSigned:
                    type = new PatternTypePdfType(PatternTypePdfTypes.Signed);
                    break;

                case RulePatternTypes.PdfText:
                    type = new PatternTypePdfType(PatternTypePdfTypes.Text);
                    break;

                case RulePatternTypes.AttCountExclude:
                    type = new PatternTypeAttCount(PatternTypeAttCount.AttCountTypes.Exclude);
                    break;

                case RulePatternTypes.AttCountInclude:
                    type = new PatternTypeAttCount(PatternTypeAttCount.AttCountTypes.Include);
                    break;

                case RulePatternTypes.DatePeriod:
                    type = new PatternTypePeriod();
                    break;

                case RulePatternTypes.BatchImportField:
                    type = new PatternTypeImportField();
                    break;

                case RulePatternTypes.Script:
                    type = new PatternTypeScript();
                    break;

                // Every selector without its own case gets this simple type, so a new enum member
                // that needs its own settings object needs a case here.
                default:
                    type = new RulePatternTypeSimple();
                    break;
            }

            PatternTypeObject = type;
        }
    }

    public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
    {
        var xmlMain = base.SaveToXml(xml);

        var main = xml.CreateElement("PatternType");
        // The value is stored as its enum number, so renumbering or reordering RulePatternTypes
        // members would change what saved files mean.
        main.InnerText = ((int) PatternType).ToString();
        xmlMain.AppendChild(main);

        main = xml.CreateElement("PatternApplication");
        main.InnerText = ((int) PatternApplication).ToString();
        xmlMain.AppendChild(main);

        return xmlMain;
    }

    public override IPattern LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
    {
        // Application and type are set before the base load, so the type object for the stored
        // selector is already in place when the base loader runs.
        PatternApplication = (Applications) SettingsLoader.LoadInteger(xnMain, "PatternApplication", optional);
        PatternType = (RulePatternTypes) SettingsLoader.LoadInteger(xnMain, "PatternType", optional);

        base.LoadFromXml(xnMain, optional);

        var patterns = xnMain.SelectNodes("Patterns/Pattern");
        foreach (System.Xml.XmlNode rsPattern in patterns)
        {
            // Each child takes this node's application before it loads, and its own LoadFromXml
            // repeats this loop for its children.
            var pattern = new RulePattern {PatternApplication = PatternApplication};
            Patterns.Add(pattern.LoadFromXml(rsPattern, optional) as BasePattern);
        }

        return this;
    }
}
