/*
 * Holds one document-type group setting and round-trips it through XML. SaveToXml builds a
 * TypeGroup element with one child per property, and LoadFromXml reads the same child names back
 * into this instance and returns it for chaining. After reading, loading fills gaps: an empty Id
 * or ClassificationSettingsId is copied from the other, and a blank DisplayName falls back to
 * Name.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.DocReview.Settings
{
    [Serializable]
    public class DocReviewTypeGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public Guid ClassificationSettingsId { get; set; }
        /// <summary>
        /// Defaults to true, matching LoadFromXml, which also yields true when the IsRequired
        /// element is absent.
        /// </summary>
        public bool IsRequired { get; set; } = true;

        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement eMain = xml.CreateElement("TypeGroup");
            XmlElement eNew = xml.CreateElement("Id");
            eNew.InnerText = Id.ToString();
            eMain.AppendChild(eNew);

            eNew = xml.CreateElement("Name");
            eNew.InnerText = Name;
            eMain.AppendChild(eNew);

            eNew = xml.CreateElement("DisplayName");
            eNew.InnerText = DisplayName;
            eMain.AppendChild(eNew);

            eNew = xml.CreateElement("ClassificationSettingsId");
            eNew.InnerText = ClassificationSettingsId.ToString();
            eMain.AppendChild(eNew);

            eNew = xml.CreateElement("IsRequired");
            // bool.ToString writes "True" or "False".
            eNew.InnerText = IsRequired.ToString();
            eMain.AppendChild(eNew);

            return eMain;
        }

        public DocReviewTypeGroup LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DisplayName = SettingsLoader.LoadString(xnMain, "DisplayName", optional);
            ClassificationSettingsId = SettingsLoader.LoadGuid(xnMain, "ClassificationSettingsId", optional);
            // A missing IsRequired node short-circuits to true without calling LoadBoolean, so XML
            // lacking this element loads as required.
            IsRequired = xnMain.SelectSingleNode("IsRequired") == null || SettingsLoader.LoadBoolean(xnMain, "IsRequired", optional);

            // If both Guids are empty, both stay empty after these two steps.
            if (Id == Guid.Empty)
                Id = ClassificationSettingsId;

            if (ClassificationSettingsId == Guid.Empty)
                ClassificationSettingsId = Id;

            if (String.IsNullOrWhiteSpace(DisplayName))
                DisplayName = Name;

            return this;
        }
    }
}
