/*
 * Links a document type name to a validation profile, which it keeps only as a Guid. The profile
 * is resolved through the static GetValidationSettings event unless a copy/paste snapshot is
 * present. StoreItems takes that snapshot and UnStoreItems drops it. The mapping saves to and
 * loads from a "Mapping" XML element. Validate warns about profiles that no longer resolve or that
 * are of the Multi type.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings
{
    [Serializable]
    public class ValidationProfileMapping : IItemsCopyPaste
    {
        private Guid _profileId;

        /// <summary>
        /// Profile calls this handler with no null check, so a handler must be attached before
        /// Profile is read while StoredProfile is null.
        /// </summary>
        public static event Func<Guid, ValidationSettings> GetValidationSettings;
        public static event Action<Common.Settings.SettingsProfile, bool> AddProfileGlobal;
        public static event Action<Common.Settings.SettingsProfile> ReplaceProfileGlobal;

        public string DocumentType { get; set; }

        /// <summary>
        /// Unlike the ids in ValidationField, Guid.Empty is accepted here and clears the mapping.
        /// </summary>
        public Guid ProfileId
        {
            get { return _profileId; }
            set { _profileId = value; }
        }

        /// <summary>
        /// Prefers StoredProfile. Otherwise it passes the id to the event handler, even when the id
        /// is Guid.Empty.
        /// </summary>
        public ValidationSettings Profile
        {
            get
            {
                if (StoredProfile != null)
                    return StoredProfile;

                return GetValidationSettings.Invoke(_profileId);
            }
        }

        /// <summary>
        /// ProfileId is written in default Guid format.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnSettings = xml.CreateElement("Mapping");

            XmlElement xnField = xml.CreateElement("DocumentType");
            xnField.InnerText = DocumentType;
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("ProfileId");
            xnField.InnerText = ProfileId.ToString();
            xnSettings.AppendChild(xnField);

            return xnSettings;
        }

        /// <summary>
        /// The Guid loads through the plain setter, so an empty value replaces any earlier id.
        /// </summary>
        public virtual ValidationProfileMapping LoadFromXml(XmlNode xnMain, bool optional)
        {
            DocumentType = Common.SettingsLoader.LoadString(xnMain, "DocumentType", optional);
            ProfileId = Common.SettingsLoader.LoadGuid(xnMain, "ProfileId", optional);

            return this;
        }

        /// <summary>
        /// Adds at most one message, always as a Warning. If the id is set but unresolved, the
        /// Multi check is skipped. With an empty id, the else branch still reads Profile, so the
        /// handler is called with Guid.Empty.
        /// </summary>
        public List<Common.Interfaces.ValidateResult> Validate()
        {
            var result = new List<Common.Interfaces.ValidateResult>();

            if (_profileId != Guid.Empty && Profile == null)
                result.Add(new Common.Interfaces.ValidateResult("Mapping of '" + DocumentType + "' : Validation profile was set but does not exist", Common.Interfaces.ValidateResult.Weights.Warning));
            else if (Profile != null && Profile.ProfileType == ValidationProfileTypes.Multi)
                result.Add(new Common.Interfaces.ValidateResult("Mapping of '" + DocumentType + "' : Validation profile cannot be multi validation", Common.Interfaces.ValidateResult.Weights.Warning));

            return result;
        }

        /// <summary>
        /// Snapshot taken during copy/paste; while set, Profile returns it.
        /// </summary>
        public ValidationSettings StoredProfile { get; set; }

        /// <summary>
        /// Profile may be null, in which case nothing further is stored.
        /// </summary>
        public virtual void StoreItems()
        {
            StoredProfile = Profile;
            if (StoredProfile != null) StoredProfile.StoreItems();
        }

        /// <summary>
        /// Default profiles are left out of the children, so a copy carries only profiles that are
        /// not default.
        /// </summary>
        public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredProfile != null && !StoredProfile.IsDefault)
                yield return StoredProfile;
            yield break;
        }

        /// <summary>
        /// Clears the snapshot's own children first, then the snapshot itself.
        /// </summary>
        public virtual void UnStoreItems()
        {
            if (StoredProfile != null)
                StoredProfile.UnStoreItems();
            StoredProfile = null;
        }

        public virtual void UpdateFromStored(Common.RulePasteLogic logic)
        {
        }

        public bool HasComponentId(Guid id)
        {
            return ProfileId == id;
        }

        /// <summary>
        /// Assigns through the plain setter, so newId may be Guid.Empty.
        /// </summary>
        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (ProfileId == oldId) ProfileId = newId;
        }

    }
}
