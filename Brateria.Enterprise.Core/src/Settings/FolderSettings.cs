/*
 * Holds the folder settings for temporary processing files and saves and loads them as an XML
 * element named FolderSettings. Setting AbbyyTempFolder also copies the value to
 * Global.AbbyyTempFolder, so LoadFromXml updates that shared value as a side effect. LoadFromXml
 * fills in a default working folder when the saved one is empty. Validate reports a working folder
 * that is unset or does not exist, and an ABBYY folder given as a network path. Migrate changes
 * only TempFolder.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common;
using ConfigurationMetadata = Brateria.Enterprise.Common.ConfigurationMetadata;

namespace Brateria.Enterprise.Core.Settings
{
    [Serializable]
    public class FolderSettings : IValidate, IMigrate
    {
        /// <summary>
        /// Backing field for AbbyyTempFolder; the same value is also copied to Global.
        /// </summary>
        private string _abbyyTempFolder;

        public FolderSettings()
        {
            TempFolder = "";
        }

        [ConfigurationMetadata.ConfigurationHelp("Working folder used for temporary Brateria processing files.", Example = "C:\\Windows\\Temp\\Brateria")]
        public string TempFolder { get; set; }

        [ConfigurationMetadata.ConfigurationHelp("Optional dedicated temporary folder used by ABBYY processing. When empty, the general working folder is used.")]
        public string AbbyyTempFolder
        {
            get
            {
                return _abbyyTempFolder;
            }
            set
            {
                _abbyyTempFolder = value;
                // Every assignment is copied to the shared Global value, so with several instances
                // the most recent assignment wins.
                Global.AbbyyTempFolder = value;
            }
        }

        [ConfigurationMetadata.ConfigurationHelp("Keeps temporary processing files instead of deleting them. Enable only for diagnostics because disk usage can grow quickly.")]
        public bool IsNoDeletion { get; set; }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement result = xml.CreateElement("FolderSettings");

            XmlElement element = xml.CreateElement("TempFolder");
            element.InnerText = TempFolder;
            result.AppendChild(element);

			element = xml.CreateElement("AbbyyTempFolder");
			element.InnerText = AbbyyTempFolder;
			result.AppendChild(element);

			element = xml.CreateElement("IsNoDeletion");
            // Written as "True" or "False", which is the form LoadFromXml reads back with
            // LoadBoolean.
            element.InnerText = IsNoDeletion.ToString();
            result.AppendChild(element);

            return result;
        }

        /// <summary>
        /// Loads the configuration
        /// </summary>
        /// <param name="xnMain">Configuration XML</param>
        /// <param name="optional">Whether to give an error when an item is not found in the configuration XML</param>
        public FolderSettings LoadFromXml(XmlNode xnMain, bool optional = false)
        {
            XmlNode child = xnMain.SelectSingleNode("FolderSettings");

            TempFolder = SettingsLoader.LoadString(child, "TempFolder", optional);
			AbbyyTempFolder = SettingsLoader.LoadString(child, "AbbyyTempFolder", optional);
			IsNoDeletion = SettingsLoader.LoadBoolean(child, "IsNoDeletion", optional);

            // An empty working folder defaults to C:\Windows\Temp\Brateria when the Windows temp
            // folder exists. That subfolder is not created here, so Validate can still report it
            // as missing.
            if (TempFolder.Length == 0)
            {
                // Because this is a fixed system path, on a machine without C:\Windows\Temp the
                // working folder stays empty and Validate reports it as not set.
                if (Directory.Exists("C:\\Windows\\Temp"))
                    TempFolder = Path.Combine("C:\\Windows\\Temp", "Brateria");
            }

            return this;
        }

        public virtual List<ValidateResult> Validate(List<Guid> parentIds = null)
        {
            var result = new List<ValidateResult>();

            // An empty or whitespace value gives "not set"; otherwise a path such as D:\Work that
            // does not exist gives a message naming that path.
            if (string.IsNullOrWhiteSpace(TempFolder) || !Directory.Exists(TempFolder))
            {
                if (string.IsNullOrWhiteSpace(TempFolder))
                {
                    result.Add(new ValidateResult("The working folder is not set"));
                }
                else
                {
                    result.Add(new ValidateResult("The working folder '" + TempFolder + "' does not exist"));
                }
            }

            // Only a path starting with two backslashes counts as a network path, so a mapped
            // drive letter such as Z:\ passes. A null value skips the check.
            if(AbbyyTempFolder != null && AbbyyTempFolder.StartsWith("\\\\"))
			{
				result.Add(new ValidateResult("The advanced recognition working folder '" + AbbyyTempFolder + "' cannot be set to a network path"));
			}

			return result;
        }

        public void Migrate(ConfigMigration migration)
        {
            // AbbyyTempFolder keeps its loaded value; only the working folder goes through the
            // migration with MigrationProperties.Directory.
            TempFolder = migration.Migrate(TempFolder, MigrationProperties.Directory, false);
        }
    }
}
