/*
 * Matches an import item by finding the import field whose name equals FieldName, ignoring case,
 * and testing that field's value with MatchString. An item with no ImportFields list or without
 * that field never matches. FieldName is stored as its own element next to the base settings and
 * read back under the same name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.Settings.PatternTypes;

[Serializable]
public class PatternTypeImportField : RulePatternTypeSimple
{
    public string FieldName { get; set; }

    public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString,
        MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict,
        IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess,
        bool ignorePageRestrictions = false)
    {
        if (info.ImportFields is not null)
        {
            // If several fields share the name, differing only in case, only the first one in the
            // list is tested.
            ImportField? importField = info.ImportFields.FirstOrDefault(p => p.Name.Equals(FieldName, StringComparison.InvariantCultureIgnoreCase));
            
            if (importField is not null)
                return this.MatchString(importField.Value, matchObjectType, matchComparator, matchObject,
                                 dict);
        }

        // Reached when ImportFields is null or no field has the configured name.
        return false;
    }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain = base.SaveToXml(xml);

        XmlElement xn = xml.CreateElement("FieldName");
        xn.InnerText = this.FieldName;
        xnMain.AppendChild(xn);
        
        return xnMain;
    }

    public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        // Reads the element that SaveToXml writes, so the two names must stay identical.
        this.FieldName = SettingsLoader.LoadString(xnMain, "FieldName", optional);
        
        return this;
    }
}
