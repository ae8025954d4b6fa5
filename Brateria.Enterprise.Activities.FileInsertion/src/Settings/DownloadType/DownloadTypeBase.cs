using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings.DownloadType
{
    /// <summary>
    /// Base class for download types
    /// </summary>
    [Serializable]
    public class DownloadTypeBase
    {
        /// <summary>
        /// Save Settings To Xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public virtual System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            // FileInsertionSettings.LoadFromXml looks this element up by the name
            // "DownloadTypeObject", so overrides must keep that name.
            System.Xml.XmlElement xmlOut = xml.CreateElement("DownloadTypeObject");
            return xmlOut;
        }

        /// <summary>
        /// Load Settings From Xml
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public virtual DownloadTypeBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base type has no settings and returns itself unchanged.
            return this;
        }
        
        /// <summary>
        /// Validate the Settings
        /// </summary>
        /// <returns></returns>
        public virtual List<Common.Interfaces.ValidateResult> Validate()
        {
            // An empty list means the settings are valid.
            List<Common.Interfaces.ValidateResult> result = new List<Common.Interfaces.ValidateResult>();

            return result;
        }

        /// <summary>
        /// Stores the items.
        /// </summary>
        public virtual void StoreItems() { }

        /// <summary>
        /// Unstores the items.
        /// </summary>
        public virtual void UnStoreItems() { }

        /// <summary>
        /// Updates the settings from stored settings, for example document type id to name and name to id
        /// This is run both direction when the settings are loaded and saved to xml
        /// </summary>
        /// <param name="logic"></param>
        public virtual void UpdateFromStored(RulePasteLogic logic) { }

        /// <summary>
        /// Checks if it has script then returns the count where it has.
        /// </summary>
        /// <param name="scriptClass"></param>
        /// <returns></returns>
        public virtual int HasScriptCnt(string scriptClass)
        {
            // FileInsertionSettings.HasScriptCnt passes this value on; 0 means no script uses the
            // name.
            return 0;
        }

        /// <summary>
        /// Replaces the script.
        /// </summary>
        /// <param name="oldName">Name of the old.</param>
        /// <param name="newName">Name of the new.</param>
        public virtual void ReplaceScript(string oldName, string newName){ }

    }
}
