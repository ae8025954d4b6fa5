/*
 * Carries the settings for JPEG output and resolves its compression profile through a static event
 * that another part of the program subscribes to. The id getter asks the event for a profile when
 * no id is set. CompressionSettings asks the event for the current id, or returns the stored copy
 * when there is no subscriber. LoadProfilesToObject fills that stored copy by looking up the
 * profile.
 */
using System;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings
{
    [Serializable]
    public class JpegSettings : TypeSettings
    {
        #region Constructor

        public JpegSettings()
        {
            ExcelCreateSubDocuments = false;
            ExcelMergeSheets = false;
        }
        #endregion

        #region CompressionSettings

        /// <summary>
        /// The event is static, so one handler serves every instance. The handler maps an id to a
        /// compression profile, which may be null.
        /// </summary>
        public static event Func<Guid, BaseCompressionSettings> GetCompressionSettings;

        public override Guid CompressionSettingsId
        {
            get
            {
                // An empty id sends Guid.Empty to the handler and keeps the id of the profile it
                // returns. A null result leaves the id empty. The event is invoked here without a
                // null check, so a handler must be subscribed before this getter runs.
                if (this.compressionSettingsId == Guid.Empty)
                {
                    this.compressionSettingsId = GetCompressionSettings(compressionSettingsId)?.Id ?? Guid.Empty;
                }

                return this.compressionSettingsId;
            }
            set
            {
                this.compressionSettingsId = value;
            }
        }

        public override SettingsProfile CompressionSettings
        {
            get
            {
                // Reads the field rather than the property, so an empty id is passed to the
                // handler as it is instead of triggering the lookup above.
                if (GetCompressionSettings != null)
                {
                    return GetCompressionSettings(this.compressionSettingsId);
                }
                else
                {
                    return this.CompressionSettingsStored;
                }
            }
        }
        public override void LoadProfilesToObject()
        {
            base.LoadProfilesToObject();
            // Reading the property means an empty id first goes through the lookup above. A
            // subscribed handler is required for this call.
            this.CompressionSettingsStored = GetCompressionSettings(this.CompressionSettingsId);
        }
        #endregion

    }
}
