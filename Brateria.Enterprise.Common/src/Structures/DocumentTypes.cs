/*
 * Data classes for a document in processing. Medium holds the file names, OCR and classifier
 * results, validation pages and per-document flags. ValidationPage holds page comments,
 * DocumentState records a state with the activity involved, WorkflowEndPoint saves and loads
 * itself as XML, and Workflows carries its process collections. The only logic is in Medium: a
 * page count derived from OCR results, a lazily created removed-pages list, page-insert forwarding
 * and a confirmation check across pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;
using System.Linq;
using System.ComponentModel.DataAnnotations;


namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class Medium
    {
        bool _isMarkedforClassTrainer = false;

        /// <summary>
        /// Identifies the medium across copies of the batch.
        /// </summary>
        public Guid InternalId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Creates empty OcrResults and ValidationPages lists; ClassifierResults, Metadata and the
        /// other file names stay null until assigned.
        /// </summary>
        public Medium(String fileName)
        {
            this.FileName = fileName;
            this.OcrResults = new List<OcrResult>();
            this.ValidationPages = new List<ValidationPage>();
        }

        /// <summary>
        /// Gets or sets a value indicating whether pdf is regenerated.
        /// </summary>        
        public bool IsPdfRegenerated
        {
            get;
            set;
        }


        public bool IsGenerated
        {
            get;
            set;
        }



 

        public bool IsOriginalPdfTagged
        {
            get;
            set;
        }
        public bool IsPreventPdfGeneration { get; set; }
        public RecognitionExportTypes RecognitionExportType { get; set; }

        public bool IsSanitized { get; set; }
        public bool? IsForceStandardTextExtraction { get; set; }
        public bool IsForceHighQualityValidationImages { get; set; }

        public string FileName { get; set; }
        public string FileNameUnmodified { get; set; }
        public string FileNameUnredacted { get; set; }

        public string FrDocumentName { get; set; }
        public bool IsMarkedforClassTrainer
        {
            get
            {
                return _isMarkedforClassTrainer;
            }
            set
            {
                _isMarkedforClassTrainer = value;
            }
        }
        public List<ValidationPage> ValidationPages { get; set; }
        public List<OcrResult> OcrResults { get; set; }
        public List<ClassifierResult> ClassifierResults { get; set; }
        public string OcrResultsExportFile { get; set; }

        public string MarkdownFile { get; set; }

        int _pageCount = 0;
        /// <summary>
        /// When any OCR result exists, the largest page count among them wins and the stored value
        /// is ignored. For example, results with 3 and 5 pages give 5 even after PageCount was set
        /// to 7. The setter only matters while OcrResults is null or empty.
        /// </summary>
        public int PageCount
        {
            get
            {
                int pageCount = _pageCount;
                if (OcrResults != null && OcrResults.Any())
                {
                    pageCount = OcrResults.Max(p => p.Pages.Count);
                }
                return pageCount;
            }
            set
            {
                _pageCount = value;
            }
        }
        public DocumentMetadata Metadata { get; set; }
        public bool IsZonesUpdated { get; set; }

        /// <summary>
        /// The public field can be set to null directly; the property then creates a new empty list
        /// on its next read.
        /// </summary>
        public List<int> removedPages;
        public List<int> RemovedPages
        {
            get
            {
                if (removedPages == null)
                {
                    removedPages = new List<int>();
                }
                return removedPages;
            }
        }

        /// <summary>
        /// Forwards the index to every OCR result; ValidationPages and RemovedPages are not
        /// adjusted here.
        /// </summary>
        public void UpdateInsertedPage(int index)
        {
            foreach (OcrResult ocr in OcrResults)
            {
                ocr.InsertPage(index);
            }
        }

        public bool IsZoneSelectionPagesConfirmed
        {
            get
            {
                // All on an empty list is true, so a medium without validation pages counts as
                // confirmed.
                return ValidationPages.All(p => p.IsZoneSelectionConfirmed);
            }
        }
    }


    [Serializable]
    public class ValidationPage
    {
        public ValidationPage(String fileName, int index)
        {
            this.FileName = fileName;
            this.Index = index;
            //set the default value to true
            this.IsZoneSelectionConfirmed = true;
        }
        public String FileName { get; set; }
        public int Index { get; set; }
        public String Thumbnail { get; set; }
        public int ThumbnailWidth { get; set; }
        public int ThumbnailHeight { get; set; }

        /// <summary>
        /// DefaultValue only describes the default to designers and serializers; the actual true
        /// comes from the constructor.
        /// </summary>
        [DefaultValue(true)]
        public bool IsZoneSelectionConfirmed { get; set; }

        public bool IsFlaggedDeletion { get; set; }

        public bool IsHighQualityExport { get; set; }

        public List<ValidationPageComment> Comments { get; set; } = new List<ValidationPageComment>();
    }

    [Serializable]
    public class DocumentState
    {
        public DocumentStates State { get; set; }
        public string ActivityName { get; set; }
        public string FileName { get; set; }
        public String Note { get; set; }

        /// <summary>
        /// The profile of the document type the document was given; Guid.Empty when it has none.
        /// </summary>
        public Guid ActiveDocumentTypeProfileId { get; set; }

        /// <summary>
        /// The document type the document was given is enabled.
        /// </summary>
        public bool DocumentTypeEnabled { get; set; }

        /// <summary>
        /// The explicit 3 and 4 continue the implicit numbering (None 0, Error 1, Excluded 2),
        /// keeping stored integer values stable.
        /// </summary>
        public enum DocumentStates
        {
            None = 0,
            Error,
            Excluded,
            MultiClassificationTarget = 3,
            AutoClassificationTarget = 4
        }
    }

    [Serializable]
    public class ValidationPageComment
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ValidationPageComment(double left, double top, String text, string userName)
        {
            Top = top;
            Left = left;
            Text = text;
            CreatedBy = userName;
            // Overwrites the initializer value with local time taken in the constructor.
            Created = DateTime.Now;
        }
        public double Top { get; set; }
        public double Left { get; set; }
        public String Text { get; set; }
        public DateTime Created { get; set; } = DateTime.Now;
        public String CreatedBy { get; set; } = string.Empty;
    }

    [Serializable]
    public class WorkflowEndPoint : IGuidIdentified
    {
        public WorkflowEndPoint()
        {
            // Every new endpoint gets its own id; LoadFromXml overwrites it with the saved one.
            Id = Guid.NewGuid();
        }

        public Guid TargetId { get; set; }
        public Guid Id { get; set; }
        public string Description { get; set; }
        public Guid RouteId { get; set; }

        /// <summary>
        /// Export settings to an XmlElement
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            // Children are written in the order TargetId, Id, RouteId, Description; LoadFromXml
            // finds them by name under the node it is given.
            XmlElement xeTarget = xml.CreateElement("WorkflowEndPoint");

            XmlElement xeName = xml.CreateElement("TargetId");
            xeName.InnerText = TargetId.ToString();
            xeTarget.AppendChild(xeName);

            xeName = xml.CreateElement("Id");
            xeName.InnerText = Id.ToString();
            xeTarget.AppendChild(xeName);

            xeName = xml.CreateElement("RouteId");
            xeName.InnerText = RouteId.ToString();
            xeTarget.AppendChild(xeName);

            xeName = xml.CreateElement("Description");
            xeName.InnerText = Description;
            xeTarget.AppendChild(xeName);

            return xeTarget;
        }

        /// <summary>
        /// Load settings from an XmlNode
        /// </summary>
        /// <param name="xnMain"></param>
        /// <returns></returns>
        public WorkflowEndPoint LoadFromXml(XmlNode xnMain, bool optional)
        {
            TargetId = SettingsLoader.LoadGuid(xnMain, "TargetId", optional);
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            RouteId = SettingsLoader.LoadGuid(xnMain, "RouteId", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);

            return this;
        }

    }

    [Serializable]
    public class Workflows
    {
        public Workflows()
        {
            // Both collections start empty, so processes can be added without a null check.
            Processes = new HashSet<Process>();
            StatsProcesses = new HashSet<StatsProcess>();
        }
        public Int32 Id { get; set; }
        public Guid ObjectGuid { get; set; }
        /// <summary>
        /// StringLength limits are enforced only when a validator evaluates the attributes, not on
        /// assignment.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public String Name { get; set; }
        public Boolean IsActive { get; set; }
        public Boolean IsApiVisible { get; set; }
        public Boolean IsGlobal { get; set; }
        [StringLength(10000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 10000 characters")]
        public String AccountGuids { get; set; }
        public virtual Projects Project { get; set; }
        public Int32? TenantId { get; set; }
        public virtual Tenants Tenant { get; set; }
        public virtual ICollection<Process> Processes { get; set; }
        public virtual ICollection<StatsProcess> StatsProcesses { get; set; }
    }



}
