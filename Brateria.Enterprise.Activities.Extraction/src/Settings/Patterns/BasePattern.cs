/*
 * Defines a tree of pattern nodes in which And, Or and Not nodes combine child patterns and Match
 * leaves hand the actual comparison to the pattern-type object held in PatternTypeObject.
 * Matching, validation, XML saving, migration and the copy-paste helpers all walk the same
 * Patterns list recursively, so each operation reaches every descendant. A dictionary is
 * referenced only by its Guid and is resolved on demand through the static GetDictionarySettings
 * event, which a host must subscribe to before Dictionary returns anything. For copy-paste,
 * StoreItems must run on a subtree before UpdateFromStored, because the latter acts on the
 * snapshots the former takes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Activities.Routing.Settings;
using System.Threading;
using Brateria.Enterprise.Common.ConfigurationMetadata;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns
{
    /// <summary>
    /// Concrete subclasses supply PatternTypeString; the Locator and Script branches below compare
    /// against it to decide how to cast PatternTypeObject.
    /// </summary>
    [Serializable]
    public abstract class BasePattern : IPattern, IValidate, IGuidIdentified, IMigrate, IItemsCopyPaste
    {
        /// <summary>
        /// Backing id shared by DictionaryId and Dictionary; Guid.Empty means no dictionary is
        /// linked.
        /// </summary>
        private Guid _dictionaryId;

        /// <summary>
        /// Event must be raised to get the dictionary that is associated with this pattern
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDictionarySettings;

        #region Construction and destruction
        /// <summary>
        /// A constructor that requires no paramters, will just create itself with regular expression .*
        /// </summary>
        public BasePattern() : this(Guid.NewGuid(), ".*", true) { }

        /// <summary>
        /// A constructor that requires a regularexpression string. Will
        /// create itself with a Guid and Enabled state set to true
        /// </summary>
        /// <param name="regExpString">Regular expression</param>
        public BasePattern(string regExpString) : this(Guid.NewGuid(), regExpString, true) { }

        /// <summary>
        /// A constructor that requires a regularexpression string and allows you
        /// to specify a Guid and Enabled state
        /// </summary>
        /// <param name="regExpString">Regular expression</param>
        public BasePattern(Guid id, string regExpString, bool enabled)
        {
            // Every constructor chains here, so Patterns is never null after construction and
            // PatternTypeObject starts as a PatternTypeSimple until a subclass replaces it.
            this.MatchObject   = regExpString;
            this.Id            = id;
            Patterns = new List<BasePattern>();
            PatternTypeObject = new PatternTypeSimple();

        }
        #endregion

        #region Properties

        [ConfigurationHelpAttribute(
            "Serialized name of the concrete pattern type. Prefer the strongly typed PatternType property on concrete pattern classes.")]
        public abstract string PatternTypeString { get; set; }

        [ConfigurationHelpAttribute(
"Runtime-specific settings created for the selected pattern type. Configure the concrete object's properties when applicable.")]
        public PatternTypeSimple PatternTypeObject { get; set; }

        [ConfigurationHelpAttribute("Stable identifier of this pattern node.")]
        public Guid Id { get; set; }

        [ConfigurationHelpAttribute(
            "Value to compare with the selected input data. Depending on MatchObjectType this is a fixed value, regular expression, or dictionary-backed match.",
            Example = "\\d{5}")]
        public string MatchObject { get; set; }

        [ConfigurationHelpAttribute(
            "Identifier of the dictionary used when MatchObjectType is Dictionary.",
            RequiredWhen = "MatchObjectType is Dictionary")]
        public Guid DictionaryId
        {
            get 
            {
                return _dictionaryId;
            }

            // Assigning Guid.Empty is ignored and keeps the current id; only setting Dictionary to
            // null clears the link.
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    _dictionaryId = value;
                }
            }
        }

        [ConfigurationHelpAttribute("Resolved match dictionary. Set DictionaryId when editing through the CLI.")]
        public Dictionary Dictionary
        {
            // Resolves the dictionary on every read through the static event; it returns null when
            // no id is set, when no handler is subscribed, or when the handler's dataset is not a
            // Dictionary.
            get
            {
                if (_dictionaryId.Equals(Guid.Empty))
                    return null;
                if (BasePattern.GetDictionarySettings != null)
                    return BasePattern.GetDictionarySettings(_dictionaryId) as Dictionary;
                return null;
            }

            // Only the id is kept, so a later get returns whatever the event handler holds for
            // that id, not necessarily this instance.
            set
            {
                if (value == null)
                {
                    _dictionaryId = Guid.Empty;
                    return;
                }

                _dictionaryId = value.Id;
            }

        }

        [ConfigurationHelpAttribute(
            "Determines whether MatchObject is interpreted as a regular expression, fixed value, or dictionary match.")]
        public MatchObjectTypes MatchObjectType { get; set; }

        [ConfigurationHelpAttribute(
            "Determines how the selected input data is compared with MatchObject: contains, equals, starts with, or ends with.")]
        public MatchComparators MatchComparator { get; set; }
        
        [ConfigurationHelpAttribute(
            "Defines the pattern node operation. Match evaluates this node; And, Or and Not combine child patterns. And/Or require children and Not requires exactly one child.")]
        public MatchLogic MatchLogic { get; set; }

        /// <summary>
        /// Checked alternative to the MatchLogic setter, which accepts any value; the checks look
        /// only at the current direct children, so children added afterwards are not re-checked
        /// here.
        /// </summary>
        public void SetMatchLogic(MatchLogic logic)
        {
            // Only more than one child is rejected here; IsValid separately reports a Not with
            // zero children.
            if(logic == MatchLogic.Not && Patterns.Count > 1)
            {
                throw new Exception("NOT condition can only contain 1 child");
            }
            if (logic == MatchLogic.Match)
            {
                if (Patterns.Any(p => p.MatchLogic == MatchLogic.Match))
                {
                    throw new Exception("A 'Match' cannot contain another 'Match'");
                }
            }

            this.MatchLogic = logic;
        }

        [ConfigurationHelpAttribute(
            "Child patterns combined by MatchLogic. Match nodes cannot contain another Match node directly.")]
        public List<BasePattern> Patterns { get; set; }

        


        #endregion

        #region Validation
        /// <summary>
        /// Returns the literal "Valid" on success or a readable error for this node alone;
        /// IsValidRecursive, IsValidRecursiveString and Validate compare against that exact string.
        /// </summary>
        public string IsValid
        {
            get
            {
                switch (this.MatchLogic)
                {
                    case MatchLogic.And:
                    case MatchLogic.Or:
                       // The return sits under the if without braces, so an And or Or with at
                       // least one child falls through to break.
                       if (this.Patterns.Count == 0)

                          return "AND or OR conditions must contain atleast 1 child";
                        break;
                    // Example: a Not with zero or two children reports an error, while one child
                    // is valid.
                    case MatchLogic.Not:
                        if(this.Patterns.Count != 1)
                        {
                            return "NOT condition must always contain 1 child";
                        }
                        break;
                    case MatchLogic.Match:
                        try
                        {
                            // Constructing the Regex serves only as a syntax check; an invalid
                            // expression throws ArgumentException, which the catch below turns
                            // into an error message.
                            if (MatchObjectType == MatchObjectTypes.Regex)
                            {
                            Regex myReg = new Regex(MatchObject);
                        }
                            if(MatchObjectType == MatchObjectTypes.Dictionary)
                        {
                            if(Dictionary == null)
                            {
                                    return "No dictionary selected";
                                }

                                // The connection string is resolved relative to the dictionary's
                                // project before checking that the file exists on disk.
                                if (!File.Exists(ProjectsCollection.ParseRelativePath(Dictionary.ConnectionString, Dictionary.ProjectId)))
                            {
                                return "Dictionary file does not exist";
                            }
                        }
                            // Same rule SetMatchLogic enforces, repeated because MatchLogic can
                            // also be set directly or loaded from XML without that check.
                            if (Patterns.Any(p => p.MatchLogic == MatchLogic.Match))
                            {
                                return "A 'Match' cannot contain another 'Match'";
                            }
                        }
                        catch (Exception ex)
                        {
                        // Any exception from the checks above, including one raised while
                        // resolving the dictionary, becomes a message prefixed with the pattern
                        // type name.
                        return PatternTypeString + " pattern is not valid : " + ex.Message;
                    }
                        break;
                    
                    default:
                        break;
                }

                return "Valid";
            }
        }

        /// <summary>
        /// Pre-order walk that checks this node before any child and stops at the first invalid
        /// node.
        /// </summary>
        public bool IsValidRecursive
        {
            get
            {
                if (!IsValid.Equals("Valid"))
                    return false;

                foreach (BasePattern child in this.Patterns)
                {
                    if (!child.IsValidRecursive)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Same walk as IsValidRecursive, but it returns the first error message found, so only one
        /// problem is reported even when several nodes are invalid.
        /// </summary>
        public string IsValidRecursiveString
        {
            get
            {
                if (!IsValid.Equals("Valid"))
                    return IsValid;

                foreach (BasePattern child in this.Patterns)
                {
                    string valid = child.IsValidRecursiveString;
                    if (!valid.Equals("Valid"))
                        return valid;
                }

                return "Valid";
            }
        }

        #endregion

        #region Matching

        /// <summary>
        /// Will validate if this pattern set (and or or) matches the page
        /// </summary>
        /// <param name="info">The paged document</param>
        /// <param name="bReturn">
        /// if true then if a subpattern is not valid it wil return false (starting at the most outer pattern)
        /// if false then if a subpattern is not valid it wil return only return false if all the sub patterns are not valid
        /// </param>
        /// <returns>True if the pattern matches, else false</returns>
        public virtual bool IsMatch(IImportInfo info, bool bReturn, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            // lRet stays false for a Not with no children, because its loop body never runs and
            // control reaches the final return.
            bool lRet = false;
            switch (this.MatchLogic)
            {
                // An And with no children returns true. Example with child results true, false,
                // true: with bReturn true it stops at the second child and returns false; with
                // bReturn false it still evaluates the third child before returning false.
                case MatchLogic.And:
                    lRet = true;
                    foreach (BasePattern child in this.Patterns)
                    {
                        if (!child.IsMatch(info, bReturn, progress, ct, projectId, docProcess))
                        {
                            if (bReturn)
                                return false;
                            else
                                lRet = false;
                        }
                    }
                    break;

                // An Or with no children returns false; with bReturn true it stops at the first
                // matching child, otherwise every child is still evaluated.
                case MatchLogic.Or:
                    lRet = false;
                    foreach (BasePattern child in this.Patterns)
                    {
                        if (child.IsMatch(info, bReturn, progress, ct, projectId, docProcess))
                        {
                            if (bReturn)
                                return true;
                            else
                                lRet = true;
                        }
                    }
                    break;

                // Only the first child is evaluated and its result inverted; any further children
                // are never reached.
                case MatchLogic.Not:
                    foreach (BasePattern child in this.Patterns)
                    {
                        if (child.IsMatch(info, bReturn, progress, ct, projectId, docProcess))
                            return false;
                        else
                            return true;
                    }
                    break;
                // Leaf case: passes this node's settings and the resolved Dictionary to the type
                // object, which performs the comparison; child patterns of a Match node are not
                // evaluated here.
                case MatchLogic.Match:
                    return this.PatternTypeObject.IsMatch(info, bReturn, this.PatternTypeString, this.MatchObjectType, this.MatchComparator, this.MatchObject, this.Dictionary, progress, ct, projectId, docProcess, ignorePageRestrictions);

                // A MatchLogic value outside the four handled cases, such as an unrecognised
                // integer loaded from XML, ends matching with an exception.
                default:
                    throw new Exception("Unknown MatchLogic: " + this.MatchLogic.ToString());
            }
            return lRet;
        }



        #endregion

        #region Xml Support

        /// <summary>
        /// Enums are written as their integer values, so renumbering MatchObjectTypes, MatchLogic
        /// or MatchComparators would change the meaning of saved files; PatternType is not written
        /// here but is appended by ExtractionPattern after this call.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = xml.CreateElement("Pattern");
            XmlElement xnHelper = xml.CreateElement("Id");
            xnHelper.InnerText = Id.ToString();
            xn.AppendChild(xnHelper);

            xnHelper = xml.CreateElement("DictionaryId");
            xnHelper.InnerText = DictionaryId.ToString();
            xn.AppendChild(xnHelper);

            xnHelper = xml.CreateElement("MatchObject");
            xnHelper.InnerText = this.MatchObject;
            xn.AppendChild(xnHelper);
            
            xnHelper = xml.CreateElement("MatchObjectType");
            xnHelper.InnerText = ((int)this.MatchObjectType).ToString();
            xn.AppendChild(xnHelper);

            xnHelper = xml.CreateElement("MatchLogic");
            xnHelper.InnerText = ((int)this.MatchLogic).ToString();
            xn.AppendChild(xnHelper);

            xnHelper = xml.CreateElement("MatchComparator");
            xnHelper.InnerText = ((int)this.MatchComparator).ToString();
            xn.AppendChild(xnHelper);

            // The type object writes its own child element; LoadFromXml reads it back from the
            // node named PatternTypeObject.
            if (PatternTypeObject != null)
            {
                xn.AppendChild(PatternTypeObject.SaveToXml(xml));
            }

            // The Patterns container is written even when it is empty, and each child nests its
            // own full Pattern element inside it.
            XmlNode axn = xml.CreateElement("Patterns");
            xn.AppendChild(axn);

            foreach (BasePattern child in Patterns)
            {
                axn.AppendChild(child.SaveToXml(xml));
            }

            return xn;
        }

        /// <summary>
        /// Reads only this node's own fields; child patterns and the pattern type are left to
        /// subclasses, which know which concrete class to create.
        /// </summary>
        public virtual IPattern LoadFromXml(XmlNode xnMain, bool optional)
        {
            this.Id             = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            this.MatchObject    = SettingsLoader.LoadString(xnMain, "MatchObject", optional);
            this.MatchObjectType   = (MatchObjectTypes)SettingsLoader.LoadInteger(xnMain, "MatchObjectType", optional);
            this.MatchLogic = (MatchLogic)SettingsLoader.LoadInteger(xnMain, "MatchLogic", optional);
            this.MatchComparator   = (MatchComparators)SettingsLoader.LoadInteger(xnMain, "MatchComparator", optional);

            // Loaded through the property, so an empty Guid in the XML leaves any dictionary id
            // already set in place.
            DictionaryId       = SettingsLoader.LoadGuid(xnMain, "DictionaryId", optional);
            // The type object is loaded in place, so a subclass that then replaces
            // PatternTypeObject must load it again.
            PatternTypeObject.LoadFromXml(xnMain.SelectSingleNode("PatternTypeObject"), optional);
            return this;
        }

        #endregion
        #region Validation

        /// <summary>
        /// Collects this node's IsValid error, the type object's results and every descendant's
        /// results into one flat list; parentIds is passed down unchanged.
        /// </summary>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds = null)
        {
            List<ValidateResult> results = new List<ValidateResult>();

            string valid = IsValid;

            if (!valid.Equals("Valid"))
            {
                results.Add(new ValidateResult(valid, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rule, parentIds) );
            }

            results.AddRange(PatternTypeObject.Validate(parentIds));

            foreach (BasePattern child in Patterns)
            {
                results.AddRange(child.Validate(parentIds));
            }

            // Tags every result as belonging to a Pattern, including results that children have
            // already tagged.
            foreach(ValidateResult res in results)
            {
                res.ObjectTypeString = "Pattern";
            }
            return results;
        }

        #endregion

        #region Migration
        /// <summary>
        /// Only MatchObject on dictionary-backed nodes is rewritten, through the migration's
        /// ValidationSet mapping; other nodes are left unchanged while the walk still descends into
        /// their children.
        /// </summary>
        public void Migrate(ConfigMigration migration)
        {
            if (MatchObjectType == MatchObjectTypes.Dictionary)
                MatchObject = migration.Migrate(MatchObject, MigrationProperties.ValidationSet);

            foreach (BasePattern child in Patterns)
                child.Migrate(migration);
        }
        #endregion

        /// <summary>
        /// Snapshot of the resolved dictionary taken by StoreItems and read by UpdateFromStored and
        /// GetChildComponents; null when nothing was stored or no dictionary resolved.
        /// </summary>
        private Dictionary StoredDictionary { get; set; }
        public virtual void StoreItems()
        {
            if(PatternTypeString.Equals("Locator"))
            {
                ((PatternTypeLocator)PatternTypeObject).StoreLocator();
            }

            // Captures the resolved Dictionary object rather than just its id, so it can be
            // registered again when pasted.
            StoredDictionary = Dictionary;

            foreach (BasePattern child in Patterns)
                child.StoreItems();
        }

        public void UnStoreItems()
        {
            if (PatternTypeString.Equals("Locator"))
            {
                ((PatternTypeLocator)PatternTypeObject).UnStoreLocator();
            }

            StoredDictionary = null;

            foreach (BasePattern child in Patterns)
                child.UnStoreItems();
        }

        /// <summary>
        /// Applies a paste to the whole subtree after StoreItems has run on it; children are
        /// processed before this node's own dictionary is registered.
        /// </summary>
        public void UpdateFromStored(RulePasteLogic logic)
        {

            if(PatternTypeString.Equals("Locator"))
            {
                var obj = (PatternTypeLocator)PatternTypeObject;
                if (obj.StoredLocator != null)
                    obj.UpdateLocatorFromStored(logic);
                
            }
            else if (PatternTypeString.Contains("Script"))
            {
                RulePasteLogic paste = logic;
                ((PatternTypeScript)PatternTypeObject).ApplyScript(paste);
            }

            foreach (BasePattern child in Patterns)
                child.UpdateFromStored(logic);

            // Without a prior StoreItems call this is null, and the dictionary step is skipped
            // entirely.
            if(StoredDictionary != null)
            {
                switch (logic)
                {
                    // Keep and Duplicate both add the stored dictionary to the global collection,
                    // differing only in the flag passed, and then point this node at
                    // StoredDictionary.Id as read after the add call.
                    case RulePasteLogic.Keep:
                        DatabasesCollection.AddItemGlobal(StoredDictionary, false);
                        DictionaryId = StoredDictionary.Id;
                        break;
                    case RulePasteLogic.Duplicate:
                        DatabasesCollection.AddItemGlobal(StoredDictionary, true);
                        DictionaryId = StoredDictionary.Id;
                        break;
                    // Overwrite replaces the global entry and leaves DictionaryId unchanged.
                    case RulePasteLogic.Overwrite:
                        DatabasesCollection.ReplaceItemGlobal(StoredDictionary);
                        break;
                    // Any other logic value returns at once; children have already been updated
                    // above.
                    default:
                        return;

                }
            }
                
        }
        /// <summary>
        /// Lazily yields, in order, this node's stored dictionary, the locator's own components,
        /// and then every descendant's components depth-first; the dictionary appears only after
        /// StoreItems has run.
        /// </summary>
        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if(StoredDictionary != null)
            {
                yield return StoredDictionary;
            }
            if (PatternTypeString.Equals("Locator"))
            {
                var obj = (PatternTypeLocator)PatternTypeObject;
                foreach(var child in obj.GetChildComponents())
                {
                    yield return child;
                }
            }
            
            foreach (BasePattern child in Patterns)
            {
                foreach(var item in child.GetChildComponents())
                    yield return item;
            }
        }

        /// <summary>
        /// Counts nodes in this subtree whose type string contains "Script" and whose ScriptClass
        /// equals scriptClass, ignoring case. Example: a root and one grandchild that both use a
        /// matching class give 2.
        /// </summary>
        public int HasScriptCnt(string scriptClass)
        {
            int res = 0;
            if(PatternTypeString.Contains("Script"))
                if(((PatternTypeScript)PatternTypeObject).ScriptClass.Equals(scriptClass, StringComparison.InvariantCultureIgnoreCase))
                {
                    res++;
                }
            foreach (BasePattern child in Patterns)
            {
                res += child.HasScriptCnt(scriptClass);
            }

            return res;
        }

        /// <summary>
        /// Renames matching script classes throughout the subtree with the same case-insensitive
        /// comparison HasScriptCnt uses, so a later count for newName includes the renamed nodes.
        /// </summary>
        public void ReplaceScript(string oldName, string newName)
        {
            if (PatternTypeString.Contains("Script"))
                if (((PatternTypeScript)PatternTypeObject).ScriptClass.Equals(oldName, StringComparison.InvariantCultureIgnoreCase))
                {
                    ((PatternTypeScript)PatternTypeObject).ScriptClass = newName;
                }
            foreach (BasePattern child in Patterns)
            {
                child.ReplaceScript(oldName, newName);
            }
        }

        /// <summary>
        /// Returns true at the first node in this subtree that references id as its locator or, for
        /// dictionary-backed nodes only, as its dictionary; a DictionaryId kept on a node of
        /// another match type is not counted.
        /// </summary>
        public virtual bool HasComponentId(Guid id)
        {
            if (PatternTypeString.Equals("Locator"))
            {
                if (((PatternTypeLocator)PatternTypeObject).LocatorId.Equals(id))
                    return true;
            }

            if (MatchObjectType == MatchObjectTypes.Dictionary)
                if (DictionaryId.Equals(id))
                    return true;
           
            foreach (BasePattern child in Patterns)
            {
                if (child.HasComponentId(id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Rewrites every matching reference in the subtree rather than stopping at the first,
        /// under the same conditions HasComponentId applies.
        /// </summary>
        public virtual void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (PatternTypeString.Equals("Locator"))
            {
                if (((PatternTypeLocator)PatternTypeObject).LocatorId.Equals(oldId))
                    ((PatternTypeLocator)PatternTypeObject).LocatorId = newId;
            }

            // Goes through the DictionaryId setter, so replacing with Guid.Empty leaves the old id
            // in place.
            if (MatchObjectType == MatchObjectTypes.Dictionary)
                if (DictionaryId.Equals(oldId))
                    DictionaryId = newId;

            foreach (BasePattern child in Patterns)
                child.ReplaceComponentId(oldId, newId);
        }
    }
}
