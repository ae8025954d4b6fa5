/*
 * Holds the options for the merge activity and round-trips them through XML. SaveToXml writes the
 * base profile values first, then one child element per option, under an element named after the
 * runtime type. LoadFromXml reads the base values, then each option by its element name through
 * SettingsLoader, so the order of elements in the XML does not matter.
 */
using System;
using System.ComponentModel;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Merge.Settings
{
    #region Enums 
    /// <summary>
    /// MergeType is saved as its integer value, so these numbers are what stored settings refer to:
    /// MergeMedia is 0, MergeToFirst is 3, and each later member counts up from it, ending with
    /// MergeEveryX at 7. Renumbering or reordering members changes the meaning of profiles that are
    /// already saved.
    /// </summary>
    public enum MergeTypes
    {
        [Description("Merge document media")]
        MergeMedia,

        [Description("Merge all documents with the first")]
        MergeToFirst = 3,

        [Description("Merge all documents with specified type")]
        MergeToSpecific,

        [Description("Merge specified type to previous")]
        MergeTypeToPrevious,

        [Description("Merge all of same type")]
        MergeSameType,

        [Description("Merge every x documents")]
        MergeEveryX
    }
    #endregion

    [Serializable()]
    public class MergeSettings : SettingsProfile
    {
        public MergeSettings()
        {
            // Two is the starting group size for a new profile; LoadFromXml replaces it with
            // whatever SettingsLoader returns for MergeCount.
            MergeCount = 2;
        }
   
        public MergeTypes MergeType { get; set; }

        public bool RestrictToParent { get; set; }

        public int MergeCount { get; set; }

        public bool AllowMergeCountMismatch { get; set; }

        public bool MergeMedia { get; set; }

        public string DocumentTypeName { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // GetType() gives the runtime type, so a derived class is saved under its own full
            // name.
            XmlElement xnMain = xml.CreateElement(GetType().FullName);

            // Save Base
            xnMain = SaveBaseToXml(xml, xnMain);

            // Save MergeType
            XmlElement xeChild = xml.CreateElement("MergeType");
            // Writes the enum's number rather than its name, e.g. MergeEveryX becomes "7".
            xeChild.InnerText = ((int)MergeType).ToString();
            xnMain.AppendChild(xeChild);

            // Save MergeCount
            xeChild = xml.CreateElement("MergeCount");
            xeChild.InnerText = MergeCount.ToString();
            xnMain.AppendChild(xeChild);

            // Save MergeMedia
            xeChild = xml.CreateElement("MergeMedia");
            // bool.ToString writes "True" or "False".
            xeChild.InnerText = MergeMedia.ToString();
            xnMain.AppendChild(xeChild);

            // Save RestrictToParent
            xeChild = xml.CreateElement("RestrictToParent");
            xeChild.InnerText = RestrictToParent.ToString();
            xnMain.AppendChild(xeChild);

            // Save AllowMergeCountMismatch
            xeChild = xml.CreateElement("AllowMergeCountMismatch");
            xeChild.InnerText = AllowMergeCountMismatch.ToString();
            xnMain.AppendChild(xeChild);

            // Save DocumentTypeName
            xeChild = xml.CreateElement("DocumentTypeName");
            xeChild.InnerText = DocumentTypeName;
            xnMain.AppendChild(xeChild);

            // Return Element
            return xnMain;
        }

        /// <summary>
        /// Sets the properties on this instance and returns it rather than a new object; optional
        /// is passed to every SettingsLoader call.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Load Base Values
            LoadBaseToXml(xnMain);

            // MergeType
            MergeType = (MergeTypes)SettingsLoader.LoadInteger(xnMain, "MergeType", optional);

            // DocumentTypeName
            DocumentTypeName = SettingsLoader.LoadString(xnMain, "DocumentTypeName", optional);

            // MergeCount
            MergeCount = SettingsLoader.LoadInteger(xnMain, "MergeCount", optional);

            MergeType = (MergeTypes)SettingsLoader.LoadInteger(xnMain, "MergeType", optional);

            MergeMedia = SettingsLoader.LoadBoolean(xnMain, "MergeMedia", optional);

            RestrictToParent = SettingsLoader.LoadBoolean(xnMain, "RestrictToParent", optional);

            AllowMergeCountMismatch = SettingsLoader.LoadBoolean(xnMain, "AllowMergeCountMismatch", optional);

            return this;
        }
    }
}
