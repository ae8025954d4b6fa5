using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects
{
    /// <summary>
    /// Inherits <see cref="SCIImportInfo"/>.
    /// </summary>
    public class SCImportInfo : SCIImportInfo
    {
        internal ImportInfo Info { get; set; }

        /// <summary>
        /// Initializes the instance of <see cref="SCImportInfo"/>.
        /// </summary>
        /// <param name="o">Instance of <see cref="ImportInfo"/>.</param>
        public void Initialize(Object o)
        {
            // Must be called before any property is read. A non-ImportInfo argument leaves Info
            // null, and calling it again rebinds this wrapper.
            Info = o as ImportInfo;
        }

        /// <value>Gets the type of the import object.</value>
        /// <returns><see cref="SCImportObjectTypes"/> object type.</returns>
        public SCImportObjectTypes ImportObjectType
        {
            get
            {
                // The two enums number their members differently, so they are matched by name;
                // import types scripts do not know are reported as File.
                return Info.ObjectType switch
                {
                    ImportObjectTypes.Folder => SCImportObjectTypes.Folder,
                    ImportObjectTypes.FileGroup => SCImportObjectTypes.FileGroup,
                    ImportObjectTypes.FileGroupXml => SCImportObjectTypes.FileGroupXml,
                    ImportObjectTypes.FileGroupScript => SCImportObjectTypes.FileGroupScript,
                    ImportObjectTypes.FileGroupApi => SCImportObjectTypes.FileGroupApi,
                    ImportObjectTypes.Ews => SCImportObjectTypes.Ews,
                    ImportObjectTypes.Pst => SCImportObjectTypes.Pst,
                    ImportObjectTypes.FileMsg => SCImportObjectTypes.FileMsg,
                    _ => SCImportObjectTypes.File
                };
            }
        }

        /// <value>Gets the date the import object was received</value>
        /// <returns><see cref="DateTime"/> object</returns> 
        public DateTime DateReceived { get { return Info.DateReceived; } }

        /// <value>Gets the mail message object.</value>
        /// <returns>The mail message object.</returns>
        public object MailMessageObject { get { return Info.CurrentMailMessage; } }

        /// <value>Gets the priority of a mail object.</value>
        /// <returns>The priority.</returns>
        public SCMailPriority Priority { get { return (SCMailPriority)Info.Priority; } }

        /// <value>Gets the subject of the import object.</value>
        /// <returns>The actual subject</returns>
        public String Subject { get { return Info.Subject; } }

        /// <value>Gets the body of the import object.</value>
        /// <returns>The actual body.</returns>
        public String Body { get { return Info.Body; } }

        /// <value>Gets the html body of the import object.</value>
        /// <returns>The actual body in html.</returns>
        public String BodyHtml { get { return Info.BodyHtml; } }

        /// <value>Gets the sender of the import object.</value>
        /// <returns>The sender.</returns>
        public String From { get { return Info.From; } }

        /// <value>Gets the recipient of the import object.</value>
        /// <returns>The actual recipient.</returns>
        public String To { get { return Info.To; } }

        /// <value>Gets the cc of the import object.</value>
        /// <returns>The cc recipient.</returns>
        public String Cc { get { return Info.Cc; } }

        /// <value>Gets a bool indicating whether the mail is read.</value>
        /// <returns>True if the import object is read. In other cases false.</returns>
        public bool IsRead { get { return Info.IsRead; } }

        /// <value>Gets the mail ID of the import object.</value> 
        /// <returns>The mail ID.</returns>
        public String MessageID { get { return Info.MessageID; } }

        /// <value>Gets the mail folder of the import object.</value>
        /// <returns>The mail folder.</returns>
        public String ParentMailFolder { get { return Info.ParentMailFolder; } }

        /// <value>Gets the size of the import object.</value>
        /// <returns>The actual size in bytes.</returns>
        public long Size { get { return Info.Size; } }

        /// <summary>
        /// Copies the root attachment names into a new read-only list on each read.
        /// </summary>
        private IReadOnlyCollection<String> OriginalAttachmentNames { get { return Info.RootAttachmentNames.ToList().AsReadOnly(); } }

        /// <value>Gets the folder name of the import object.</value>
        /// <returns>The full folder name.</returns>
        public String FolderName { get { return Info.FolderNameFull; } }

        public String PstFileName { get { return Info.PstFileNameFull; } }

        public int TotalFolderCount { get { return Info.TotalFolderCount; } }
        public int TotalMessageCount { get { return Info.TotalMessageCount; } }
        public int TotalMessageErrorCount { get { return Info.TotalMessageErrorCount; } }
        public int TotalAttachmentCount { get { return Info.TotalAttachmentCount; } }


        /// <value>Gets the date created property.</value>
        /// <returns><see cref="DateTime"/> object.</returns>
        public DateTime? PropDateCreated { get { return Info.PropDateCreated; } }

        /// <value>Gets the date last savede property.</value>
        /// <returns><see cref="DateTime"/> object.</returns>
        public DateTime? PropDateLastSaved { get { return Info.PropDateLastSaved; } }

        /// <value>Gets the name of the author of the import object.</value>
        /// <returns>The actual author.</returns>
        public String PropAuthor { get { return Info.PropAuthor; } }

        /// <value>Gets the name of the person that last saved the import object.</value>
        /// <returns>The actual author.</returns>
        public String PropLastSavedBy { get { return Info.PropLastSavedBy; } }

        /// <value>Gets the title of the import object.</value>
        /// <returns>The actual title.</returns>
        public String PropTitle { get { return Info.PropTitle; } }

        /// <value>Gets the language of the import object.</value>
        /// <returns>The actual language.</returns>
        public String PropLanguage { get { return Info.PropLanguage; } }

        /// <value>Gets the tags of the import object.</value>
        /// <returns>The actual tags.</returns>
        public String PropTags { get { return Info.PropTags; } }

        /// <value>Gets the date the import object was created.</value>
        /// <returns><see cref="DateTime"/> object.</returns>
        public DateTime DateCreated { get { return Info.DateCreated; } }

        /// <value>Gets the date the import object was last modified.</value>
        /// <returns><see cref="DateTime"/> object.</returns>
        public DateTime DateModified { get { return Info.DateModified; } }

        /// <value>Gets the filename of the import object.</value>
        /// <returns>The full filename.</returns>
        public String FileName { get { return Info.FileNameFull; } }

        /// <value>Gets the folder of the import object.</value>
        /// <returns>The full folder path.</returns>
        public String ParentFolder { get { return Info.ParentFolder; } }

        /// <summary>
        /// Wrappers are rebuilt on each read, so changing this collection does not change
        /// Info.ImportFields.
        /// </summary>
        public IReadOnlyCollection<SCImportField> ImportFields { get { return Info.ImportFields.Select(p => new SCImportField() { Field = p }).ToList().AsReadOnly(); } }

        /// <value>Gets the files of the import object.</value>
        /// <returns>The files as <see cref="SCDocument"/> objects.</returns>
        public IReadOnlyCollection<SCDocument> Files { get { return Info.Children.Select(p => new SCDocument(p)).ToList().AsReadOnly(); } }

        /// <summary>
        /// Returns Info's own list, so matches a script adds or removes stay in the import info.
        /// </summary>
        public List<KeyValuePair<string, string>> RuleLocatorPatternMatches { get { return Info.RuleLocatorPatternMatches; } }
        public String RulesString { get { return Info.RulesString; } }


    }

  
}
