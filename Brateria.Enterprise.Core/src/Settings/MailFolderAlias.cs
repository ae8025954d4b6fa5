using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// Class for the settings of an EWS mailfolder alias
    /// </summary>
    [Serializable]
    public class MailFolderAlias : IValidate
    {
        /// <summary>
        /// Constructor of MailFolderAlias
        /// </summary>
        public MailFolderAlias()
        {
            Aliases = new List<string>();
        }
        /// <summary>
        /// Constructor of MailFolderAlias with stringlist of alias aliases (alias paths)
        /// </summary>
        /// <param name="aliasString"></param>
        public MailFolderAlias(string aliasString)
        {
            Aliases = new List<string>();
            AliasString = aliasString;
        }

        /// <summary>
        /// List of aliases in this alias object
        /// </summary>
        public List<string> Aliases { get; set; }
        /// <summary>
        /// String containing the Alias, which are separated by a ;, that specifies the path to the folder which should be aliased (e.g. 'Mailroute1/Mailbox2/Subfolder1')
        /// </summary>
        public string AliasString
        {
            get
            {
                // A null list reads as an empty string instead of throwing.
                if (Aliases!=null)
                    return String.Join(";", Aliases);
                return "";
            }
            set
            {
                // A blank value leaves the current list untouched. Empty segments are dropped:
                // "A;;B" gives [A, B].
                if (!String.IsNullOrWhiteSpace(value))
                {
                    Aliases = value.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
            }
        }
        /// <summary>
        /// Save the settings to xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = xml.CreateElement("MailFolderAlias");
            XmlElement xeSub;
            xeSub = xml.CreateElement("Aliases");
            // Unlike the AliasString getter, this line needs Aliases to be non-null.
            xeSub.InnerText = String.Join(";", Aliases);
            xe.AppendChild(xeSub);
            return xe;
        }
        /// <summary>
        /// Load the settings from xml
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public MailFolderAlias LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Unlike the AliasString setter, empty segments are kept: "A;;B" loads as [A, "", B].
            this.Aliases = SettingsLoader.LoadString(xnMain, "Aliases", optional).Split(';').ToList();
            return this;
        }
        /// <summary>
        /// Validates this class. Its AliasString cannot contain a '/'.
        /// </summary>
        /// <param name="parentIds"></param>
        /// <returns></returns>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> results = new List<ValidateResult>();
            // A '/' in any single alias fails the whole object, because the aliases are checked as
            // one joined string.
            if (this.AliasString.Contains("/"))
                results.Add(new ValidateResult("Mailfolder alias cannot contain /", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
            return results;
        }
    }
}
