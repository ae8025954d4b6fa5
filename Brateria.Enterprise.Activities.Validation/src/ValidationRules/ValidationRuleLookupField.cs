/*
 * Holds one field definition of a lookup validation rule: its id, name and display name, flags for
 * search and replace behaviour, a visible index and leading-zero handling. SaveToXml writes each
 * property as a child of a Field element, and LoadFromXml reads the same names back. Validate
 * contributes no results.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    #region ValidationRuleLookupField

    [Serializable]
    public class ValidationRuleLookupField : IValidationRuleField, IValidate
    {

        private string _displayName;

        public ValidationRuleLookupField()
        {
            // New fields default to taking part in replacement. Each one gets a fresh id, which
            // LoadFromXml overwrites with the saved id.
            IsReplace = true;
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string DisplayName
        {
            // A blank or whitespace display name falls back to Name, so callers never see an empty
            // display name while Name is set.
            get { if (string.IsNullOrWhiteSpace(_displayName)) return Name; else return _displayName; }
            set { _displayName = value; }
        }

        public bool IsSearch { get; set; }

        public bool IsSearchOptional { get; set; }

        public bool IsReplace { get; set; }

        public int VisibleIndex { get; set; }

        public bool IgnoreLeadingZeros { get; set; }


        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain;
            XmlElement xeSub;

            xeMain = xml.CreateElement("Field");

            xeSub = xml.CreateElement("Id");
            xeSub.InnerText = Id.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("Name");
            xeSub.InnerText = Name;
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("DisplayName");
            // Saved through the getter, so when no display name was set, Name is written. After
            // reload the stored display name then equals Name.
            xeSub.InnerText = DisplayName;
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("IsReplace");
            xeSub.InnerText = IsReplace.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("IsSearch");
            xeSub.InnerText = IsSearch.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("IsSearchOptional");
            xeSub.InnerText = IsSearchOptional.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("VisibleIndex");
            xeSub.InnerText = VisibleIndex.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("IgnoreLeadingZeros");
            xeSub.InnerText = IgnoreLeadingZeros.ToString();
            xeMain.AppendChild(xeSub);

            return xeMain;
        }

        public virtual ValidationRuleLookupField LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Replaces the id generated in the constructor, so a reloaded field keeps its saved
            // identity.
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DisplayName = SettingsLoader.LoadString(xnMain, "DisplayName", optional);
            IsReplace = SettingsLoader.LoadBoolean(xnMain, "IsReplace", optional);
            IsSearch = SettingsLoader.LoadBoolean(xnMain, "IsSearch", optional);
            IsSearchOptional = SettingsLoader.LoadBoolean(xnMain, "IsSearchOptional", optional);
            VisibleIndex = SettingsLoader.LoadInteger(xnMain, "VisibleIndex", optional);
            IgnoreLeadingZeros = SettingsLoader.LoadBoolean(xnMain, "IgnoreLeadingZeros", optional);
            return this;
        }


        /// <summary>
        /// Returns a new empty list on every call, so this field never adds validation results.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var results = new List<ValidateResult>();
            return results;
        }
    }

    #endregion
}
