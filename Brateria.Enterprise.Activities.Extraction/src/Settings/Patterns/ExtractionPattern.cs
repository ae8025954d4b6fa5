/*
 * Specialises the pattern tree for extraction by tying each node to an ExtractionPatternTypes
 * value that decides which pattern-type object does the matching. Setting PatternType builds a
 * fresh type object, and loading from XML depends on that by reading the type object again after
 * the type is set. Children are always rebuilt as ExtractionPattern instances, and the field and
 * component-id helpers walk them recursively alongside the base class's own checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns
{
    [Serializable]
    public class ExtractionPattern : BasePattern
    {
        /// <summary>
        /// Text form used by the base class; Enum.Parse is case-sensitive here and throws for a
        /// name that is not an ExtractionPatternTypes member.
        /// </summary>
        public override string PatternTypeString { get => PatternType.ToString(); set => PatternType = (ExtractionPatternTypes)Enum.Parse(typeof(ExtractionPatternTypes), value); }
        private ExtractionPatternTypes _patternType;
        public ExtractionPatternTypes PatternType
        {
            get
            {
                return _patternType;
            }
            // Assigning the current value does nothing; any other value discards the existing type
            // object with its settings and installs a new default one for that type.
            set
            {
                if(_patternType != value)
                {
                    _patternType = value;
                    PatternTypeSimple res;
                    switch (_patternType)
                    {
                        case ExtractionPatternTypes.Locator:
                            res = new PatternTypeLocator();
                            break;
                        case ExtractionPatternTypes.ExtractionField:
                            res = new PatternTypeField();
                            break;
                        case ExtractionPatternTypes.Origin:
                            res = new PatternTypeOrigin();
                            break;
                        case ExtractionPatternTypes.FileName:
                            res = new PatternTypeFileName();
                            break;
                        case ExtractionPatternTypes.All:
                            res = new PatternTypeSimple();
                            break;

                        // Reached for an enum value not listed above, such as an integer read from
                        // XML with no matching member; _patternType has already been changed when
                        // this throws.
                        default:
                            throw new Exception("Unhandled Extraction pattern type: " + _patternType.ToString());
                    }
                    PatternTypeObject = res;
                }
            }
        }

        /// <summary>
        /// Appends each distinct ExtractionField name from this subtree, pre-order, into the
        /// caller's list and returns that same list; every child must be an ExtractionPattern, or
        /// the cast in the foreach throws.
        /// </summary>
        public List<string> GetExtractionFieldFromPatterns(List<string> fields)
        {
            if(PatternType == ExtractionPatternTypes.ExtractionField)
            {
                string field = (PatternTypeObject as PatternTypeField).ExtractionFieldName;
                if (!fields.Contains(field))
                    fields.Add(field);
            }

            foreach(ExtractionPattern child in Patterns)
            {
                child.GetExtractionFieldFromPatterns(fields);
            }

            return fields;
        }

        /// <summary>
        /// Also matches the field's validation rule and formatter ids before falling back to the
        /// base class's locator and dictionary checks.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            if(PatternType == ExtractionPatternTypes.ExtractionField)
            {
                var obj = PatternTypeObject as PatternTypeField;
                if (obj.ValidationRuleId.Equals(id))
                    return true;
                if (obj.FormatterId.Equals(id))
                    return true;
            }
            return base.HasComponentId(id);
        }

        /// <summary>
        /// Updates the field's validation rule and formatter references independently, so both
        /// change if both held oldId, and then lets the base walk the rest of the subtree.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (PatternType == ExtractionPatternTypes.ExtractionField)
            {
                var obj = PatternTypeObject as PatternTypeField;
                if (obj.ValidationRuleId.Equals(oldId))
                    obj.ValidationRuleId = newId;
                if (obj.FormatterId.Equals(oldId))
                    obj.FormatterId = newId;
            }

            base.ReplaceComponentId(oldId, newId);
        }
        #region Xml Support

        /// <summary>
        /// Appends PatternType after the base elements as an integer, so renumbering
        /// ExtractionPatternTypes changes how saved files load.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = base.SaveToXml(xml);

            XmlElement xnHelper = xml.CreateElement("PatternType");
            xnHelper.InnerText = ((int)this.PatternType).ToString();
            xn.AppendChild(xnHelper);

            return xn;
        }

        public override IPattern LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            PatternType = (ExtractionPatternTypes)SettingsLoader.LoadInteger(xnMain, "PatternType", optional);
            // Loaded again because setting PatternType above may have replaced the object the base
            // call filled in with a new, empty one.
            PatternTypeObject.LoadFromXml(xnMain.SelectSingleNode("PatternTypeObject"), optional);


            // Cleared first so that loading into an existing instance does not append to old
            // children; each child is created as an ExtractionPattern and loads its own children.
            Patterns.Clear();
            XmlNodeList xnList = xnMain.SelectNodes("Patterns/Pattern");
            foreach (XmlNode axnMain in xnList)
            {
                ExtractionPattern ap = new ExtractionPattern();

                Patterns.Add(ap.LoadFromXml(axnMain, optional) as BasePattern);
            }

            return this;
        }

        #endregion
        #region Validation

        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> results = new List<ValidateResult>();

            results.AddRange(base.Validate(parentIds));

            return results;
        }

        #endregion



    }
}
