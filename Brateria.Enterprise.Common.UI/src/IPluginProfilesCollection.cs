/*
 * Declares a collection of settings profiles that loads, copies, saves, compares, validates and
 * serialises profiles to and from XML. It also manages a global profile set and a list of
 * duplicated profiles.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Common.UI.Gui
{
    public interface IPluginProfilesCollection
    {

        SettingsProfile LoadSettings(Guid id, List<SettingsProfile> settingsProfiles);
        SettingsProfile LoadSettingsGlobal(Guid id);
        SettingsProfile LoadSettingsCopy(Guid id, List<SettingsProfile> settingsProfiles);
        /// <summary>
        /// Returns a Guid for the saved profile. The flag selects saving as a new profile.
        /// </summary>
        Guid SaveSettings(ISettingsObject settings, bool bSaveAsNewProfile, IList settingsProfilesList);
        bool CheckSettingsChanged(ISettingsObject settings, IList settingsProfilesList);
        XmlDocument SaveToXML(XmlDocument xml, XmlNode xnNodeProfiles);
        /// <summary>
        /// Generic over T, and takes flags for starting a new list and for optional content.
        /// </summary>
        void LoadFromXml<T>(XmlNode xnMain, bool bNewList, bool optional);

        void InitializeEvents();
        List<ValidateResult> Validate(List<Guid> parentIds);

        /// <summary>
        /// Pairs of profile Guids, cleared by ResetDuplicatedProfiles.
        /// </summary>
        List<KeyValuePair<Guid, Guid>> DuplicatedProfiles { get; set; }

        void ResetDuplicatedProfiles();

        void AddProfileGlobal(SettingsProfile settingsProfile, bool duplicateIfExists);

        void ReplaceProfileGlobal(SettingsProfile settingsProfile);

        IEnumerable<ValidateResult> ValidateAllProfiles();
    }
}
