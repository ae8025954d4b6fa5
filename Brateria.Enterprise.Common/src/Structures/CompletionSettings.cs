/*
 * Holds the settings for how a batch's source file and mail message are finished, and writes them
 * to and reads them from XML. SaveToXml builds an element named after the runtime type, lets the
 * base class write its part, then appends one child element per setting. LoadFromXml reads the
 * base part and the same element names back. The two subclasses add nothing, so they differ only
 * in the element name the save writes.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Base of the completion profiles: what happens to the source file or message when a batch ends.
    /// </summary>
    [Serializable]
    public abstract class CompletionSettings : SettingsProfile
    {
        [ConfigurationHelp("What happens to the source file or folder when the batch ends.")]
        public FinalizeLogic FinalizeLogicFile { get; set; }

        [ConfigurationHelp("What happens to the source mail message when the batch ends.")]
        public FinalizeLogic FinalizeLogicMail { get; set; }

        [ConfigurationHelp("Mail folder the message is moved to when FinalizeLogicMail is Move.")]
        public string MailFolderTargetPath { get; set; }

        [ConfigurationHelp("The mail folder path is custom: its segments may hold placeholders and the folder is created when missing.")]
        public bool IsMailFolderCustom { get; set; }

        [ConfigurationHelp("Marks the source mail message as read.")]
        public bool SetAsRead { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // GetType() returns the runtime type, so a CompletionErrorSettings saves under its own
            // full name rather than under the abstract base's name.
            var xn = xml.CreateElement(GetType().FullName);
            xn = SaveBaseToXml(xml, xn);
            // Enums are written as their numbers. For example, a FinalizeLogicFile with the value
            // 2 becomes the text 2, which LoadInteger reads back and the cast turns into the same
            // member.
            SaveValueToXml(xml, xn, ((int)FinalizeLogicFile).ToString(), "FinalizeLogicFile");
            SaveValueToXml(xml, xn, ((int)FinalizeLogicMail).ToString(), "FinalizeLogicMail");
            SaveValueToXml(xml, xn, MailFolderTargetPath, "MailFolderTargetPath");
            SaveValueToXml(xml, xn, IsMailFolderCustom.ToString(), "IsMailFolderCustom");
            // Each element name passed here must match the name LoadFromXml asks for, or the value
            // does not survive a save and load.
            SaveValueToXml(xml, xn, SetAsRead.ToString(), "SetAsRead");
            return xn;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            // The optional flag is passed to every loader call. What a missing element yields is
            // decided by SettingsLoader.
            FinalizeLogicFile = (FinalizeLogic)SettingsLoader.LoadInteger(xnMain, "FinalizeLogicFile", optional);
            FinalizeLogicMail = (FinalizeLogic)SettingsLoader.LoadInteger(xnMain, "FinalizeLogicMail", optional);
            MailFolderTargetPath = SettingsLoader.LoadString(xnMain, "MailFolderTargetPath", optional);
            IsMailFolderCustom = SettingsLoader.LoadBoolean(xnMain, "IsMailFolderCustom", optional);
            SetAsRead = SettingsLoader.LoadBoolean(xnMain, "SetAsRead", optional);
            // Returns this same instance, filled in place, rather than a new object.
            return this;
        }

        private void SaveValueToXml(XmlDocument xml, XmlElement xnFolder, string propValue, string propName)
        {
            // Each call appends a new child, so calling it twice with one name gives two elements.
            XmlElement xn = xml.CreateElement(propName);
            xn.InnerText = propValue;
            xnFolder.AppendChild(xn);
        }
    }

    /// <summary>
    /// Completion of a batch that was processed.
    /// </summary>
    [Serializable]
    public class CompletionProcessedSettings : CompletionSettings
    {
    }

    /// <summary>
    /// Completion of a batch that ended in error.
    /// </summary>
    [Serializable]
    public class CompletionErrorSettings : CompletionSettings
    {
    }
}
