using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// Class for the settings of an email folder 
    /// </summary>
    [Serializable]
    public class MailFolder : IValidate
    {
        /// <summary>
        /// In case of folder last in line of path
        /// </summary>
        public static string DefaultFolder = "<Default>";
        /// <summary>
        /// Constructor of MailFolder
        /// </summary>
        public MailFolder()
        {
            // A folder created without a name gets the "<Default>" placeholder.
            this.Name = DefaultFolder;
            this.SubFolders = new List<MailFolder>();
        }
        /// <summary>
        /// Constructor of MailFolder with specified name
        /// </summary>
        /// <param name="fName"></param>
        /// <param name="fUri"></param>
        public MailFolder(string fName, string fUri)
        {
            this.Name = fName;
            this.FolderUri = fUri;
            this.SubFolders = new List<MailFolder>();
        }

        /// <summary>
        /// Display name
        /// </summary>
        // Mailfolder '/' replaced by '§§§', because Exchange EWS does it too
        public string Name { get; set; }
        /// <summary>
        /// Unfiltered name
        /// </summary>
        // Only used for folder location
        public string NameUnfiltered { get { return this.Name.Replace("§§§", "/"); } }
        /// <summary>
        /// URL of the folder
        /// </summary>
        public string FolderUri { get; set; }

        /// <summary>
        /// Determines if this is a recursive folder
        /// </summary>
        public bool IsRecursive { get; set; }
        /// <summary>
        /// Determines if this folder is selected 
        /// </summary>
        public bool IsChecked { get; set; }
        /// <summary>
        /// Holds the subfolders of this folder in a tree structure
        /// </summary>
        public List<MailFolder> SubFolders { get; set; }

        /// <summary>
        /// Returns a list of strings with all full paths of mailfolders and subfolders
        /// Full path is with parents of the parents (in case of nested subfolders)
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public List<string> FullPathString(string parent)
        {
            List<string> strList = new List<string>();
            // Null or empty parent marks the root. The root name is kept whole.
            if (String.IsNullOrEmpty(parent))
            {
                strList.Add(this.Name);
                parent = this.Name;
            }
            else
            {
                // Only the last '/' segment of a child's name is appended, so a child named
                // "Inbox/A" under "Inbox" gives "Inbox/A", not "Inbox/Inbox/A".
                strList.Add(parent + "/" + this.Name.Split('/').Last());
            }
            string thisParent = strList.Last();

            // Depth-first order: Inbox > A > B produces "Inbox", "Inbox/A", "Inbox/A/B".
            foreach (MailFolder mailFolder in this.SubFolders)
            {
                strList.AddRange(mailFolder.FullPathString(thisParent));
            }
            return strList;
        }
        /// <summary>
        /// Builds a folder tree from a path separated by '/'
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static MailFolder PathToFolderTree(string path)
        {
            MailFolder mailfolder = new MailFolder();
            // A null path throws here. A path without '/' yields a single node with no subfolders.
            string name = path.Split('/')[0];
            mailfolder.Name = name;
            // Recursion continues while a non-empty remainder follows the first '/'. "A/B/C" yields A
            // with child B, which has child C.
            if (!String.IsNullOrEmpty(path) && path.Length > name.Length+1)
            {
                mailfolder.SubFolders.Add(PathToFolderTree(path.Substring(name.Length+1)));
            }
            return mailfolder;
        }
        /// <summary>
        /// Save the settings to xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = xml.CreateElement("MailFolder");
            XmlElement xeSub;
            xeSub = xml.CreateElement("Name");
            xeSub.InnerText = this.Name;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("FolderUri");
            xeSub.InnerText = this.FolderUri;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("IsChecked");
            xeSub.InnerText = this.IsChecked.ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("IsRecursive");
            xeSub.InnerText = this.IsRecursive.ToString();
            xe.AppendChild(xeSub);

            // The SubFolders element is always written, even when empty, so loading finds zero
            // entries rather than a missing node.
            XmlNode xn = xml.CreateElement("SubFolders");
            foreach(MailFolder mf in this.SubFolders)
            {
                xn.AppendChild(mf.SaveToXml(xml));
            }
            xe.AppendChild(xn);

            return xe;
        }
        /// <summary>
        /// Load settings from xml
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public MailFolder LoadFromXml(XmlNode xnMain, bool optional)
        {
            this.Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            this.FolderUri = SettingsLoader.LoadString(xnMain, "FolderUri", optional);
            this.IsChecked = SettingsLoader.LoadBoolean(xnMain, "IsChecked", optional);
            this.IsRecursive = SettingsLoader.LoadBoolean(xnMain, "IsRecursive", optional);

            // Children are appended to the existing SubFolders. Loading twice into the same
            // instance duplicates them.
            XmlNodeList xnl = xnMain.SelectNodes("SubFolders/MailFolder");
            if (xnl != null)
            {
                foreach (XmlNode entry in xnl)
                {
                    MailFolder mf = new MailFolder();
                    this.SubFolders.Add(mf.LoadFromXml(entry, optional));
                }
            }
            return this;
        }
        /// <summary>
        /// Validates this class
        /// </summary>
        /// <param name="parentIds"></param>
        /// <returns></returns>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // Always returns an empty list.
            List<ValidateResult> results = new List<ValidateResult>();
            // Nothing to check, is not required to be set.
            return results;
        }

    }
}
