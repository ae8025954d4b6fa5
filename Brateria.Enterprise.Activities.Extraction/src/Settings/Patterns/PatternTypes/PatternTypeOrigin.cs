/*
 * Matches a document by comparing its origin type with the configured OriginType, and persists
 * that value in XML as an integer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes
{
#pragma warning disable
    [Serializable]
    public class PatternTypeOrigin : PatternTypeSimple 
    { 


        /// <summary>
        /// Determines whether the match succeeds with the information in the given import info object
        /// </summary>
        /// <returns> True if the match succeeds, otherwise False</returns>
        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator,
            string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct,
            Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {

            // The info must be a WorkflowDocument, because a failed `as` cast yields null and the
            // member access then throws. Every parameter except info is ignored here.
            return (info as WorkflowDocument).OriginType == OriginType;
        }

        public OriginTypes OriginType { get; set; }


        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            System.Xml.XmlElement xe = base.SaveToXml(xml);

            System.Xml.XmlElement xeNew = null;

            xeNew = xml.CreateElement("OriginType");
            // The enum is stored as its integer value, which LoadFromXml casts back, so the
            // numeric values of OriginTypes must stay stable.
            xeNew.InnerText = ((int)OriginType).ToString();
            xe.AppendChild(xeNew);

            return xe;
        }

        public override PatternTypeSimple LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            OriginType = (OriginTypes)SettingsLoader.LoadInteger(xnMain, "OriginType", optional);

            return this;
        }
    }
}
