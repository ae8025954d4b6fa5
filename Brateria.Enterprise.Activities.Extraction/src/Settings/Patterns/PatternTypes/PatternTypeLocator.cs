/*
 * Decides whether an import matches by running a referenced locator over a chosen part of it, such
 * as subject, body lines, HTML body, attached files or file names. The matched value is then
 * compared with the pattern's match object. The locator is resolved by id from LocatorsCollection
 * on each access. The target type is forced to Files when no locator resolves or when it is a zone
 * locator. The matched value, or failing that the first value found, is recorded on the import
 * info. Store and unstore methods expose the locator to copy-paste, and XML save and load persist
 * id, file criteria and target type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes
{
#pragma warning disable
    [Serializable]
    public class PatternTypeLocator : PatternTypeSimple
    {
        /// <summary>
        /// Targets are saved as their integer values, so these numbers must stay stable for
        /// existing settings to load. The negative values combine several sources into one locator
        /// run.
        /// </summary>
        public enum TargetTypes
        {
            BodySubjectFileNames = -2, 
            BodySubjectFiles = -1, 
            Files = 0, 
            Body = 1, 
            Subject = 2,
            BodyHtml = 3,
            FileNames = 4
        }


        private Guid _locatorId;
        private TargetTypes _targetType;
        private string _fileCriteria;

        public Guid LocatorId
        {
            get
            {
                return _locatorId;
            }
            set
            {
                if (value.Equals(Guid.Empty) == false)
                {
                    _locatorId = value;
                }
            }
        }

        /// <summary>
        /// get or set the objects that the locator should be applied on
        /// </summary>
        public TargetTypes TargetType
        {
            get
            {
                // This getter also overwrites the stored field, so a forced Files value is what
                // SaveToXml writes afterwards.
                if (Locator == null || Locator.LocatorType == LocatorTypes.ZoneLocator)
                {
                    _targetType = TargetTypes.Files;
                }
                return _targetType;
            }
            set
            {
                _targetType = value;
            }
        }
        /// <summary>
        /// FileCriteria is compiled as a regular expression in Validate. When it is null or empty,
        /// it reads as ".*", which allows all files.
        /// </summary>
        public string FileCriteria
        {
            get
            {
                if (string.IsNullOrEmpty(_fileCriteria))
                {
                    return ".*";
                }
                return _fileCriteria;
            }
            set
            {
                _fileCriteria = value;
            }
        }

        public BaseLocator Locator
        {
            get
            {
                if (_locatorId.Equals(Guid.Empty) == false)
                {
                    return LocatorsCollection.GetItem(_locatorId);
                }
                return null;
            }
            set
            {
                _locatorId = value == null ? Guid.Empty : value.Id;
            }
        }

        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator,
            string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct,
            Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            // A match object of exactly ".*" accepts any value, so the locator is told it may stop
            // after its first alternative.
            bool returnFirstAlt = matchObject.Equals(".*");
            List<IAlternative> alternatives = IsLocatorMatch(info, progress, ct, ignorePageRestrictions, docProcess, returnFirstAlt);

            // The first alternative that satisfies the comparator decides the match. With no
            // locator, the list is null and the result is false.
            IAlternative alt = alternatives?.FirstOrDefault(alt => MatchString(alt.Value, matchObjectType, matchComparator, matchObject, dict));
            // The matched value is recorded when there is one. Otherwise the first located value
            // is recorded for information, even though the pattern does not match.
            StoreRuleLocatorPatternMatch(info, alt?.Value ?? alternatives?.FirstOrDefault()?.Value);
            return alt != null;
        }

        private List<IAlternative> IsLocatorMatch(
            IImportInfo iinfo, IProgress<ProgressMessage> progress,
            CancellationToken ct, bool ignorePageRestrictions, IDocumentProcess docProcess, bool isStopOnFirst)
        {
            List<IAlternative> alternatives = null;
            if (Locator == null)
            {
                return alternatives;
            }

            switch (TargetType)
            {
                // This target passes the subject and the body lines as texts, and it also passes
                // the child documents as files.
                case TargetTypes.BodySubjectFiles:
                    List<string> texts = new List<string>() { iinfo.Subject };
                    // The body is split on the platform newline, and each line is trimmed with
                    // blank lines dropped. For example, "a\r\n  b \r\n\r\n" on Windows gives "a"
                    // and "b".
                    texts.AddRange(iinfo.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    alternatives = Locator.Execute(texts, iinfo.Children, 0, progress, ct, ignorePageRestrictions,
                        FileCriteria, docProcess, isStopOnFirst);
                    break;

                case TargetTypes.BodySubjectFileNames:
                    List<string> textsWithFileNames = new List<string>() { iinfo.Subject };
                    textsWithFileNames.AddRange(iinfo.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    // Only the name part of each original path is added here. The FileNames target
                    // below passes the full OriginalFileName instead.
                    textsWithFileNames.AddRange(iinfo.Children.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                    alternatives = Locator.Execute(textsWithFileNames, null, 0, progress, ct, ignorePageRestrictions,
                        FileCriteria, docProcess, isStopOnFirst);
                    break;

                case TargetTypes.Files:
                    alternatives = Locator.Execute(null, iinfo.Children, 0, progress, ct, ignorePageRestrictions,
                        FileCriteria, docProcess, isStopOnFirst);
                    break;

                case TargetTypes.Body:
                    alternatives = Locator.Execute(iinfo.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(), null, 0, progress, ct, ignorePageRestrictions,
                        FileCriteria, docProcess, isStopOnFirst);
                    break;
                case TargetTypes.BodyHtml:
                    // The HTML body is passed as one unsplit text.
                    alternatives = Locator.Execute([iinfo.BodyHtml], null, 0, progress, ct, ignorePageRestrictions,
                        FileCriteria, docProcess, isStopOnFirst);
                    break;

                case TargetTypes.Subject:
                    alternatives = Locator.Execute([iinfo.Subject], null, 0, progress, ct, ignorePageRestrictions,
                        FileCriteria, docProcess, isStopOnFirst);
                    break;
                case TargetTypes.FileNames:
                    alternatives = Locator.Execute(iinfo.Children.Select(p => p.OriginalFileName).ToList(), null, 0, progress, ct, ignorePageRestrictions,
                        FileCriteria, docProcess, isStopOnFirst);
                    break;
                default:
                    // This branch is reached by integers cast from XML that are not defined in the
                    // enum.
                    throw new Exception("Unknown locator target type: " + TargetType.ToString());
            }
            return alternatives;
        }

        /// <summary>
        /// Nothing is recorded unless info is a concrete ImportInfo with no MatchedContainer and
        /// the value is not blank. Each entry uses the locator name as its key and a value such as
        /// "INV-42 (Subject)".
        /// </summary>
        private void StoreRuleLocatorPatternMatch(IImportInfo iinfo, string alternativeValue)
        {
            ImportInfo importInfo = iinfo as ImportInfo;
            if (importInfo == null
                || importInfo.MatchedContainer != null
                || string.IsNullOrWhiteSpace(alternativeValue))
            {
                return;
            }

            importInfo.RuleLocatorPatternMatches ??= new List<KeyValuePair<string, string>>();
            importInfo.RuleLocatorPatternMatches.Add(new KeyValuePair<string, string>(Locator.Name, $"{alternativeValue} ({TargetType.ToString()})"));
        }

        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            System.Xml.XmlElement xe = base.SaveToXml(xml);

            System.Xml.XmlElement xeNew = null;

            xeNew = xml.CreateElement("LocatorId");
            xeNew.InnerText = LocatorId.ToString();
            xe.AppendChild(xeNew);

            xeNew = xml.CreateElement("FileCriteria");
            xeNew.InnerText = FileCriteria;
            xe.AppendChild(xeNew);

            xeNew = xml.CreateElement("TargetType");
            xeNew.InnerText = ((int)TargetType).ToString();
            xe.AppendChild(xeNew);

            return xe;
        }

        public override PatternTypeSimple LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            FileCriteria = SettingsLoader.LoadString(xnMain, "FileCriteria", optional);
            // An integer outside the enum is accepted here, but it causes IsLocatorMatch to throw.
            TargetType = (TargetTypes)SettingsLoader.LoadInteger(xnMain, "TargetType", optional);

            return this;
        }


        public BaseLocator StoredLocator { get; set; }



        /// <summary>
        /// The locator and its sub-items are captured so that a later paste can recreate them.
        /// </summary>
        public virtual void StoreLocator()
        {
            if (Locator != null)
            {
                StoredLocator = Locator;
                StoredLocator.StoreItems();
            }
        }

        public virtual void UnStoreLocator()
        {

            StoredLocator?.UnStoreItems();
            StoredLocator = null;
        }

        /// <summary>
        /// Locator is deliberatly not updated here to allow the pasting later on
        /// </summary>
        /// <param name="logic"></param>
        public virtual void UpdateLocatorFromStored(RulePasteLogic logic)
        {

        }

        /// <summary>
        /// The stored locator is yielded only after StoreLocator has captured it. This is how the
        /// copy-paste handling reaches it as a child component.
        /// </summary>
        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredLocator != null)
            {
                yield return StoredLocator;
            }
        }

        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> results = new List<ValidateResult>();

            if (Locator == null)
            {
                results.Add(new ValidateResult("Locator pattern has no valid locator set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rule, parentIds));
            }
            try
            {
                // Compiling the pattern is the only check made; an invalid pattern becomes an
                // error result.
                new Regex(FileCriteria);
            }
            catch (Exception ex)
            {
                results.Add(new ValidateResult("Locator pattern does not contain valid file criteria : " + ex.Message, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rule, parentIds));
            }
            return results;
        }
    }
}
