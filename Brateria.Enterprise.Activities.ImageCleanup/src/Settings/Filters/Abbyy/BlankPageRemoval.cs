/*
 * Holds the settings of a blank-page removal filter and saves them to XML, and loads them back,
 * after the base filter's own fields. The settings are limits on black percentage, letters and
 * text objects, four margins and a back-pages flag. The filter also points by Guid to a separate
 * advanced-settings profile, which it looks up through static events that a host subscribes to.
 * StoreItems copies the linked profile into the filter. UpdateFromStored later registers or
 * replaces that copy through the global events and points the id at it, and UnstoreItems drops the
 * copy.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Xml;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy
{
    [Serializable]
    public class BlankPageRemoval : BaseFilter
    {
        /// <summary>
        /// Guid.Empty marks that no profile has been chosen yet; the property getter below then
        /// tries to look one up.
        /// </summary>
        protected Guid imageCleanupAdvancedSettingsId = Guid.Empty;
        #region Global Functions

        /// <summary>
        /// These events are static, so one set of handlers serves every filter; with several
        /// subscribers, the last handler's result is the one returned.
        /// </summary>
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;

        #endregion

        #region Properties

        public bool CheckBackPagesOnly
        {
            get;
            set;
        }

        public int MaxBlackPercentage
        {
            get;
            set;
        }

        public int MaxAlphabetLetters
        {
            get;
            set;
        }

        public int MaxTextObjects
        {
            get;
            set;
        }

        public int MarginTop
        {
            get;
            set;
        }

        public int MarginLeft
        {
            get;
            set;
        }

        public int MarginBottom
        {
            get;
            set;
        }

        public int MarginRight
        {
            get;
            set;
        }

        public Guid ImageCleanupAdvancedSettingsId
        {
            get
            {
                // Looks the profile up only while the id is unset: the lookup is called with
                // Guid.Empty and the returned profile's Id is cached. If no handler is attached or
                // it returns null, the id stays Guid.Empty and the lookup runs again on the next
                // read.
                if (imageCleanupAdvancedSettingsId == Guid.Empty)
                    imageCleanupAdvancedSettingsId = GetImageCleanupAdvancedSettings?.Invoke(imageCleanupAdvancedSettingsId)?.Id ?? Guid.Empty;

                return imageCleanupAdvancedSettingsId;
            }
            set
            {
                imageCleanupAdvancedSettingsId = value;
            }
        }

        public SettingsProfile ImageCleanupAdvancedSettings
        {
            get
            {
                // Passes the raw field, not the resolving getter, so an unset id reaches the
                // handler as Guid.Empty; with no handler, the stored copy is returned instead.
                if (GetImageCleanupAdvancedSettings != null)
                    return GetImageCleanupAdvancedSettings(imageCleanupAdvancedSettingsId);
                else
                    return ImageCleanupAdvancedSettingsStored;
            }
        }

        #endregion

        #region Xml Functions
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = base.SaveToXml(xml);

            var xe2 = xml.CreateElement("MaxBlackPercentage");
            xe2.InnerText = MaxBlackPercentage.ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("MaxAlphabetLetters");
            xe2.InnerText = MaxAlphabetLetters.ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("MaxTextObjects");
            xe2.InnerText = MaxTextObjects.ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("CheckBackPagesOnly");
            xe2.InnerText = CheckBackPagesOnly.ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("MarginTop");
            xe2.InnerText = MarginTop.ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("MarginLeft");
            xe2.InnerText = MarginLeft.ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("MarginBottom");
            xe2.InnerText = MarginBottom.ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("MarginRight");
            xe2.InnerText = MarginRight.ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("ImageCleanupAdvancedSettingsId");
            // Read through the property, so an unset id is looked up through the event before it
            // is written.
            xe2.InnerText = ImageCleanupAdvancedSettingsId.ToString();
            xn.AppendChild(xe2);

            return xn;
        }

        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            MaxBlackPercentage = SettingsLoader.LoadInteger(xn, "MaxBlackPercentage", optional);
            MaxAlphabetLetters = SettingsLoader.LoadInteger(xn, "MaxAlphabetLetters", optional);
            MaxTextObjects = SettingsLoader.LoadInteger(xn, "MaxTextObjects", optional);
            CheckBackPagesOnly = SettingsLoader.LoadBoolean(xn, "CheckBackPagesOnly", optional);
            MarginTop = SettingsLoader.LoadInteger(xn, "MarginTop", optional);
            MarginLeft = SettingsLoader.LoadInteger(xn, "MarginLeft", optional);
            MarginBottom = SettingsLoader.LoadInteger(xn, "MarginBottom", optional);
            MarginRight = SettingsLoader.LoadInteger(xn, "MarginRight", optional);
            // Assigned through the setter; if the loaded value is Guid.Empty, the next read of the
            // property tries the lookup again.
            ImageCleanupAdvancedSettingsId = SettingsLoader.LoadGuid(xn, "ImageCleanupAdvancedSettingsId", optional);

            return this;
        }

        public CleanupAdvancedSettings ImageCleanupAdvancedSettingsStored { get; set; }

        public void StoreItems()
        {
            var profile = ImageCleanupAdvancedSettings;
            // Null and default profiles are not captured, and a profile that is not a
            // CleanupAdvancedSettings also becomes null through the as cast.
            if (profile != null && !profile.IsDefault)
                ImageCleanupAdvancedSettingsStored = profile as CleanupAdvancedSettings;
        }

        public void UnstoreItems()
        {
            ImageCleanupAdvancedSettingsStored = null;
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
            // Nothing was stored, so no handler is called and the id is left unchanged.
            if (ImageCleanupAdvancedSettingsStored == null)
                return;

            switch (logic)
            {
                case RulePasteLogic.Keep:
                    // Keep and Duplicate differ only in the flag passed to the add handler; in
                    // both, the id is read from the copy after the handler has run.
                    AddProfileGlobal(ImageCleanupAdvancedSettingsStored, false);
                    ImageCleanupAdvancedSettingsId = ImageCleanupAdvancedSettingsStored.Id;
                    break;
                case RulePasteLogic.Duplicate:
                    AddProfileGlobal(ImageCleanupAdvancedSettingsStored, true);
                    ImageCleanupAdvancedSettingsId = ImageCleanupAdvancedSettingsStored.Id;
                    break;
                case RulePasteLogic.Overwrite:
                    // Overwrite passes the copy to the replace handler and leaves the current id
                    // unchanged.
                    ReplaceProfileGlobal(ImageCleanupAdvancedSettingsStored);
                    break;
                default:
                    break;
            }
        }
        #endregion
    }
}
