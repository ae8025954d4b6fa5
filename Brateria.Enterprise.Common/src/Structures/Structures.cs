/*
 * Defines data classes for execution containers, external process listings, external systems and
 * their tenants, extracted-document info with per-user review records, extraction results and
 * field links. Most are plain property bags. Data-annotation attributes set their keys, key
 * generation, length limits and which properties stay unmapped, while virtual navigation
 * properties link the classes to each other and to projects, accounts, users and tenants.
 * ExternalProcessInfo adds read-only string properties that format its values for display.
 * FieldLink round-trips itself through a single XML element with one attribute per setting.
 */
using Brateria.Enterprise.Common.ConfigurationMetadata;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class ExecutionContainers
    {
        /// <summary>
        /// Both collections start as empty HashSets, so a new container can take processes and
        /// statistics entries before anything is loaded.
        /// </summary>
        public ExecutionContainers()
        {
            this.Processes = new HashSet<Process>();
            this.StatsProcesses = new HashSet<StatsProcess>();
        }

        public int Id { get; set; }

        public Guid ContainerGuid { get; set; }

        /// <summary>
        /// Name and SettingsName are limited to 0 to 255 characters; a null value passes the length
        /// check.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string Name { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string SettingsName { get; set; }

        public bool IsActive { get; set; }

        public RuleContainerTypes ContainerType { get; set; }

        //Relations
        public virtual Projects Project { get; set; }

        public virtual Accounts Account { get; set; }

        public virtual ICollection<Process> Processes { get; set; }

        public virtual ICollection<StatsProcess> StatsProcesses { get; set; }
    }

    /// <summary>
    /// Flat record describing one external process and its current activity. It combines process,
    /// account, access, tag and mail details with display strings derived from them.
    /// </summary>
    public class ExternalProcessInfo
    {
        public ExternalProcessInfo()
        {

        }

        public Process Process { get; set; }

        public int ProcessId { get; set; }

        public int? ParentProcessId { get; set; }

        public int Priority { get; set; }

        public string ExternalProcessObjectPath { get; set; }

        public ActivityTypes ActivityType { get; set; }

        public bool IsExternalProcess { get; set; }

        public bool HasStoredBatchStates { get; set; }

        public string ActivityName { get; set; }

        public Guid NextActivityId { get; set; }

        /// <summary>
        /// The account the process creates it batches in.
        /// Used in the details of external activities.
        /// </summary>
        public string Account { get; set; }

        /// <summary>
        /// The account username used to create the batches.
        /// Used for the xml generation of external activities.
        /// </summary>
        public string AccountUserName { get; set; }

        public string AccountMailbox { get; set; }

        /// <summary>
        /// The workflow of the batches staring from the external activity.
        /// Used i the details of external activities.
        /// </summary>
        public string Workflow { get; set; }

        public string AccessLabel { get; set; }

        public string AccessUsers { get; set; }
        public string AccessGroups { get; set; }

        public string User { get; set; }

        public string UserCreation { get; set; }

        public string ExternalProcessNote { get; set; }

        public string ProcessTag1 { get; set; }

        public string ProcessTag2 { get; set; }

        public string ProcessTag3 { get; set; }

        public string ProcessTag4 { get; set; }

        public string ProcessTag5 { get; set; }

        public string ProcessTagDescription { get; set; }

        public string ProcessServer { get; set; }

        public ImportObjectTypes ImportObjectType { get; set; }

        public int DocumentCount { get; set; }
        public int DocumentCountError { get; set; }

        /// <summary>
        /// Appends the error count when it is positive: DocumentCount 12 with DocumentCountError 3
        /// gives "12 (+3)", and with 0 errors it is just "12".
        /// </summary>
        public string DocumentCountString
        {
            get
            {
                return this.DocumentCount.ToString() + (this.DocumentCountError > 0 ? $" (+{this.DocumentCountError})" : "");
            }
        }

        /// <summary>
        /// Groups import object types into display categories: "Api" for FileGroupApi; "Mail" for
        /// Ews, Pst and FileMsg; "File" for the four file and file-group kinds; "Folder" for
        /// Folder; and "PST" for PstObject. Any other value throws, so a new ImportObjectTypes
        /// member needs a case here before it can be displayed.
        /// </summary>
        public string TypeString
        {
            get
            {
                switch (this.ImportObjectType)
                {
                    case ImportObjectTypes.FileGroupApi: return "Api";

                    case ImportObjectTypes.Ews:
                    case ImportObjectTypes.Pst:
                    case ImportObjectTypes.FileMsg:
                        return "Mail";

                    case ImportObjectTypes.File:
                    case ImportObjectTypes.FileGroup:
                    case ImportObjectTypes.FileGroupXml:
                    case ImportObjectTypes.FileGroupScript: return "File";

                    case ImportObjectTypes.Folder: return "Folder";

                    case ImportObjectTypes.PstObject:
                        return "PST";

                    default: throw new Exception("Unhandled ImportObjectType: " + this.ImportObjectType.ToString());
                }
            }
        }

        public ActivityStates ActivityState { get; set; }

        public string ActivityStateString
        {
            get
            {
                return this.ActivityState.ToString();
            }
        }

        public string ActivityStateTranslated { get; set; }

        public ProcessStates ProcessState { get; set; }

        public DateTime DateCreated { get; set; }

        /// <summary>
        /// Uses DateTime's default ToString, so the text follows the current culture's date and
        /// time pattern.
        /// </summary>
        public string DateString { get { return this.DateCreated.ToString(); } }

        public DateTime? ProcessEndTime { get; set; }

        public string Version { get; set; }

        public DateTime LastUpdateTime { get; set; }

        public bool IsExternalActivityFinished { get; set; }

        public bool IsDownloadable { get; set; }

        public string ProcessResultPath { get; set; }

        public bool CanUserProcess { get; set; }

        public List<string> MailFolderCollection { get; set; }

        public string From { get; set; }

        public string To { get; set; }

        public string Subject { get; set; }

        public string MailFolder { get; set; }

        public string ProcessingMailFolder { get; set; }

        public string SourceMailFolder { get; set; }

        public string UniqueUri { get; set; }

        public string FileName { get; set; }
    }

    [System.ComponentModel.DataAnnotations.Schema.Table("ExternalSystems")]
    public class ExternalSystems
    {
        public ExternalSystems()
        {
        }

        /// <summary>
        /// Marked as generated when the row is added, so callers are not expected to supply Id.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string ClientSecret { get; set; }

        public bool AllowUserCreation { get; set; }
        /// <summary>
        /// New external systems start active unless a caller sets this to false.
        /// </summary>
        public bool IsActive { get; set; } = true;

        [MaxLength(1000)]
        public string Notes { get; set; }

        public virtual ICollection<SecurityRole> Roles { get; set; }

        public virtual ICollection<ExternalSystemTenants> ExternalSystemTenants { get; set; }

        public virtual ICollection<Certificates> Certificates { get; set; }
    }

    [System.ComponentModel.DataAnnotations.Schema.Table("ExternalSystemTenants")]
    public class ExternalSystemTenants
    {
        /// <summary>
        /// Link row pairing one ExternalSystemId with one TenantId, with a navigation property to
        /// each end.
        /// </summary>
        public ExternalSystemTenants() { }

        public Guid ExternalSystemId { get; set; }

        public virtual ExternalSystems ExternalSystem { get; set; }

        public int TenantId { get; set; }

        public virtual Tenants Tenant { get; set; }
    }


    public  class ExtInfo
    {
        public ExtInfo()
        {
        }

        [Key]
        public Guid DocumentId { get; set; }

        public int DocIndex { get; set; }

        public int ProcessId { get; set; }

        public DateTime DateReceived { get; set; }

        public string Hash { get; set; }

        public string ParentId { get; set; }

        public string FileName { get; set; }

        public string UserFileName { get; set; }

        public int? DuplicatesCount { get; set; }

        public Guid? OrgDocumentId { get; set; }

        public bool? Deleted { get; set; }

        public bool? Clean { get; set; }

        public bool? SpecificDesc { get; set; }

        public bool? Ignored { get; set; }

        public int? PageCount1 { get; set; }

        public int? PageCount2 { get; set; }

        public string RemovalGrounds { get; set; }

        public string ValUsers { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// Limited to 64 characters and defaulting to an empty string, so a row whose text has not
        /// been hashed stores empty rather than null.
        /// </summary>
        [MaxLength(64)]
        public string NormalizedTextHash { get; set; } = "";

        public int OriginalTextLength { get; set; }

        public int NormalizedTextLength { get; set; }

        public int GroupId { get; set; }

        public virtual ICollection<ExtInfoUser> ExtInfoUsers { get; set; }
    }

    public class ExtInfoFile
    {
        public ExtInfoFile()
        {
        }

        /// <summary>
        /// The database does not generate this key, so the caller must assign Id before saving.
        /// Left at Guid.Empty, every new row would share the same key.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid Id { get; set; }

        /// <summary>
        /// Filepath, FileName and Extension are all required, limited to 500, 500 and 20
        /// characters.
        /// </summary>
        [Required]
        [MaxLength(500)]
        public string Filepath { get; set; }

        [Required]
        [MaxLength(500)]
        public string FileName { get; set; }

        [Required]
        [MaxLength(20)]
        public string Extension { get; set; }

        [MaxLength(500)]
        public string OrfFileName { get; set; }

        public string MetaAuthor { get; set; }

        public DateTime? MetaDateCreated { get; set; }

        public DateTime? MetaDateLastChanged { get; set; }

        public string MetaTitle { get; set; }

        public string MetaLastSavedBy { get; set; }

        [MaxLength(255)]
        public string Hash { get; set; }

        public int DuplicateOf { get; set; }
    }

    public class ExtInfoUser
    {
        public ExtInfoUser()
        {
        }

        /// <summary>
        /// One user's record for one ExtInfo, linked through UserId and ExtInfoId, holding
        /// page-list strings and per-document flags.
        /// </summary>
        public int UserId { get; set; }

        public virtual SecurityUser User { get; set; }

        public Guid ExtInfoId { get; set; }

        public virtual ExtInfo Info { get; set; }

        public string PagesChanged { get; set; }

        public string PagesRemoved { get; set; }

        public string PagesConfirmed { get; set; }

        public string PagesUnconfirmed { get; set; }

        public bool DocRemoved { get; set; }

        public bool DocRenamed { get; set; }

        public bool DocConfirmed { get; set; }

        public DateTime BatchClosed { get; set; }

        /// <summary>
        /// Not mapped, so it is neither stored nor loaded with the row and holds only what code
        /// assigns after loading.
        /// </summary>
        [NotMapped]
        public Guid DocumentId { get; set; }
    }

    [Serializable()]
    public class ExtractionResults : Interfaces.IExtractionResults
    {
        /// <summary>
        /// Results starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public ExtractionResults()
        {
            this.Results = new List<Interfaces.IExtractionResult>();
        }

        public List<Interfaces.IExtractionResult> Results { get; set; }
    }

    [Serializable()]
    [NotMapped]
    public class FieldLink
    {
        /// <summary>
        /// Type is saved as the enum's integer value, so member order fixes the stored numbers:
        /// Bool is 0, DateTime 1, Number 2, Text 3. Inserting or reordering members changes how
        /// existing XML is read.
        /// </summary>
        public enum Types
        {
            Bool,
            DateTime,
            /// <summary>
            /// Integer or Decimal
            /// </summary>
            Number,        
            Text,
            Choice,
            Currency,
            Guid,
            Integer,
            Note,
            Url,
            Lookup
        }
        #region Member variable declarations
        private int _maxLength = 0;
        private string _name = "";
        private string _label = ""; 
        private string _value = "";
        /// <summary>
        /// Links are read-only unless a caller sets IsReadOnly to false.
        /// </summary>
        private bool _isReadOnly = true;

        /// <summary>
        /// Both constructors mark the link as mapped.
        /// </summary>
        public FieldLink()
        {
            this.IsMapped = true;
        }
        
        public FieldLink(string name, string value)
        {
            this._name = name;
            this._value = value;
            this.IsMapped = true;
        }
        #endregion
        #region Public properties
        [NotMapped]
        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Falls back to Name when no label was set. A save therefore writes the Name as the Label,
        /// and reloading stores it as an explicit label.
        /// </summary>
        public String Label
        {
            get
            {
                if (!String.IsNullOrEmpty(_label))
                    return _label;

                return _name;
            }
            set
            {
                _label = value;
            }
        }

        /// <summary>
        /// Read-only mirrors of Name and Value. Their setters discard the value, so assigning to
        /// them changes nothing.
        /// </summary>
        [NotMapped]
        public String NameGet { get { return _name;} set { } }
        
        [NotMapped]
        public String ValueGet { get { return _value; } set { } }

        [NotMapped]
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        [NotMapped]
        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
            set
            {
                _isReadOnly = value;
            }
        }

        [NotMapped]
        public int MaxLength
        {
            get
            {
                return _maxLength;
            }
            set
            {
                _maxLength = value;
            }
        }

        [NotMapped]
        public bool IsRequired { get; set; }

        [NotMapped]
        public bool IsMapped { get; set; }

        public FieldLink.Types Type { get; set; }
        #endregion
        #region Public methods
        /// <summary>
        /// Reads each setting from the attribute of the same name. A missing attribute makes the
        /// indexer return null, and reading its Value then throws NullReferenceException. Type and
        /// MaxLength must be integer text, or int.Parse throws FormatException. The cast accepts a
        /// Type number outside the enum as an unnamed value.
        /// </summary>
        public FieldLink LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            this.Name = xnMain.Attributes["Name"].Value;
            this.Value = xnMain.Attributes["Value"].Value;
            this.Label = xnMain.Attributes["Label"].Value;
            this.Type = (Types)int.Parse(xnMain.Attributes["Type"].Value);
            this.MaxLength = int.Parse(xnMain.Attributes["MaxLength"].Value);

            return this;
        }
        /// <summary>
        /// Creates an XmlNode of this FieldLink
        /// </summary>
        /// <param name="xml">The XmlDocument to attach the xmlnode to</param>
        /// <returns></returns>
        public virtual System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            // Name, Value and Label are written trimmed, so a save-and-load round trip drops their
            // surrounding whitespace. Type is written as its integer value and MaxLength as
            // decimal text, both of which LoadFromXml parses back.
            System.Xml.XmlElement xeMain = xml.CreateElement("FieldLink");

            System.Xml.XmlAttribute xaNode = xml.CreateAttribute("Name");
            xaNode.Value = this.Name.Trim();
            xeMain.Attributes.Append(xaNode);

            xaNode = xml.CreateAttribute("Value");
            xaNode.Value = this.Value.Trim();
            xeMain.Attributes.Append(xaNode);

            xaNode = xml.CreateAttribute("Label");
            xaNode.Value = this.Label.Trim();
            xeMain.Attributes.Append(xaNode);

            xaNode = xml.CreateAttribute("Type");
            xaNode.Value = ((int)this.Type).ToString();
            xeMain.Attributes.Append(xaNode);

            xaNode = xml.CreateAttribute("MaxLength");
            xaNode.Value = this.MaxLength.ToString();
            xeMain.Attributes.Append(xaNode);

            return xeMain;
        }
        #endregion
    }
}
