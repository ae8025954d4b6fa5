namespace Brateria.Enterprise.Core.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.ConfigurationMetadata;
    using Brateria.Enterprise.Common.Interfaces;

    /// <summary>
    /// ArchivePurgeSettings is for cleaning.
    /// </summary>
    public class ArchivePurgeSettings
    {
        /// <summary>
        /// IsPurgeDatabase (true will clean the database.)
        /// </summary>
        [ConfigurationHelp("Removes expired operational database records during purge processing.")]
        public bool IsPurgeDatabase { get; set; }

        /// <summary>
        /// IsPurgeArchivedMessage (true will clean archived messages.)
        /// </summary>
        [ConfigurationHelp("Removes expired archived message files during purge processing.")]
        public bool IsPurgeArchivedMessage { get; set; }

        /// <summary>
        /// IsPurgeArchivedFiles (true will clean archived files.)
        /// </summary>
        [ConfigurationHelp("Removes expired archived document files during purge processing.")]
        public bool IsPurgeArchivedFiles { get; set; }

        /// <summary>
        /// PurgeMonths the amount of months after which the task will activate.
        /// </summary>
        [ConfigurationHelp("Age in months after which selected archived data is eligible for removal.", Unit = "months")]
        public int PurgeMonths { get; set; }

        /// <summary>
        /// PurgeServerId for the task that does the cleaning.
        /// </summary>
        [ConfigurationHelp("Identifier of the licensed server responsible for purge processing.")]
        public Guid PurgeServerId { get; set; }

        /// <summary>
        /// Gets or sets the purge server from list.
        /// </summary>
        /// <value>
        /// The purge server.
        /// </value>
        public LicensedServer PurgeServer
        {
            get
            {
                // Only the id is stored, so each read searches LicenseSettings.Servers again and
                // follows any change to that list.
                List<LicensedServer> selected =
                    LicenseSettings.Servers.Where(p => p.ServerId.Equals(this.PurgeServerId)).ToList();
                // More than one server with the same id counts as no match, so duplicate ids make
                // this return null just as a missing id does.
                if (selected.Count == 1)
                {
                    return selected[0];
                }

                return null;
            }

            set
            {
                if (value == null)
                {
                    // Clearing the server stores Guid.Empty instead of keeping the previous id.
                    this.PurgeServerId = Guid.Empty;
                }
                else
                {
                    this.PurgeServerId = value.ServerId;
                }
            }
        }

        #region XML

        /// <summary>
        /// This method saves the ArchivePurgeSettings to a xml document.
        /// </summary>
        /// <param name="xml">The XmlDocument to save the ArchivePurgeSettings to.</param>
        /// <returns>A XmlElement that cantains all the ArchivePurgeSettings.</returns>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is created by the document but not attached to it; the caller must
            // append it.
            XmlElement xeArchivePurgeSettings = xml.CreateElement("ArchivePurgeSettings");

            // Element names here must match the names read in LoadFromXml, or the values will not
            // load back.
            XmlElement xe = xml.CreateElement("PurgeMonths");
            xe.InnerText = this.PurgeMonths.ToString();
            xeArchivePurgeSettings.AppendChild(xe);

            xe = xml.CreateElement("IsPurgeDatabase");
            xe.InnerText = this.IsPurgeDatabase.ToString();
            xeArchivePurgeSettings.AppendChild(xe);

            xe = xml.CreateElement("IsPurgeArchivedMessage");
            xe.InnerText = this.IsPurgeArchivedMessage.ToString();
            xeArchivePurgeSettings.AppendChild(xe);

            xe = xml.CreateElement("IsPurgeArchivedFiles");
            xe.InnerText = this.IsPurgeArchivedFiles.ToString();
            xeArchivePurgeSettings.AppendChild(xe);

            xe = xml.CreateElement("PurgeServerId");
            xe.InnerText = this.PurgeServerId.ToString();
            xeArchivePurgeSettings.AppendChild(xe);

            return xeArchivePurgeSettings;
        }

        /// <summary>
        /// this method loads ArchivePurgeSettings from a XmlNode.
        /// </summary>
        /// <param name="xnMain">The XmlNode from which the ArchivePurgeSettings should be loaded.</param>
        /// <param name="optional">If this seting is optional and can be omitted.</param>
        /// <returns>
        /// Returns the loaded ArchivePurgeSettings.
        /// </returns>
        public ArchivePurgeSettings LoadFromXml(XmlNode xnMain, bool optional = false)
        {
            // This overwrites every field on this instance and returns it, so the call can be
            // chained.
            XmlNode xn = xnMain.SelectSingleNode("ArchivePurgeSettings");

            // The optional flag is passed to every field alike, so either all of them may be
            // omitted or none may.
            this.PurgeMonths = SettingsLoader.LoadInteger(xn, "PurgeMonths", optional);
            this.IsPurgeDatabase = SettingsLoader.LoadBoolean(xn, "IsPurgeDatabase", optional);
            this.IsPurgeArchivedMessage = SettingsLoader.LoadBoolean(xn, "IsPurgeArchivedMessage", optional);
            this.IsPurgeArchivedFiles = SettingsLoader.LoadBoolean(xn, "IsPurgeArchivedFiles", optional);

            this.PurgeServerId = SettingsLoader.LoadGuid(xn, "PurgeServerId", optional);

            return this;
        }
        #endregion

        /// <summary>
        /// Validates the ArchivePurgeSettings.
        /// </summary>
        /// <param name="parentIds">Server ids for which the eventual settings should be examined.</param>
        /// <returns>A list of validation results.</returns>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds = null)
        {
            List<ValidateResult> result = new List<ValidateResult>();

            // The warning applies only when at least one kind of data is selected, so zero months
            // with nothing selected gives an empty list.
            if (this.IsPurgeArchivedFiles || this.IsPurgeArchivedMessage || this.IsPurgeDatabase)
            {
                if (this.PurgeMonths.Equals(0))
                {
                    // This is reported as Information, so it is surfaced to the user without being
                    // treated as an error.
                    result.Add(new ValidateResult("0 Months is selected for cleanup of the database, this will remove all the data", ValidateResult.Weights.Information));
                }
            }
            return result;
        }
    }
}
