/*
 * Serves as the shared base for export tree nodes that edit a destination's nested folder chain.
 * It holds the content types, the folder tree items and the selected folder, and leaves the
 * selected content type, folder creation and tree rebuilding to subclasses. Setting ContentTypes
 * adds a required {Name} field link to each type, then checks that every folder in the tree uses a
 * known type. Selecting a folder pushes its content type into SelectedContentType and raises
 * notifications so the bound field mappings and type combo follow. The Add and Delete commands
 * route to AddFolder and DeleteFolder, and deletion ends with RefreshFolder(0).
 */
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels
{
    /// <summary>
    /// Subclasses implement SelectedContentType, AddFolder and RefreshFolder. The base never raises
    /// a change notification for SelectedContentType itself, only for its string form.
    /// </summary>
    public abstract class BaseFolderTreeViewModel : TreeViewItemViewModel
    {
        #region Private Members

        /// <summary>
        /// Set once in the constructor. DeleteFolder clears IDestination.Folder through it when the
        /// top folder is removed.
        /// </summary>
        private readonly Interfaces.IExportSettings baseSettings;
        /// <summary>
        /// Stays null until it is assigned through FolderTreeViewItems. While it is null, the
        /// ContentTypes setter skips its folder check.
        /// </summary>
        private List<BaseFolderTreeItemViewModel> folderTreeViewItems;
        /// <summary>
        /// The constructor stores the list as given, so the {Name} field link is only added when
        /// the ContentTypes setter runs.
        /// </summary>
        private List<Brateria.Enterprise.Common.Interfaces.ICEContentType> contentTypes;

        private DelegateCommand addFolderCommand;
        private DelegateCommand deleteFolderCommand;

        /// <summary>
        /// Only ever holds an item whose BaseFolder is non-null, because the setter ignores
        /// anything else. A null or folderless value leaves the previous selection in place.
        /// </summary>
        private BaseFolderTreeItemViewModel selectedFolder;

        #endregion Private Members

        #region Public Members

        /// <summary>
        /// Written by the SelectedFolder and SelectedContentTypeString setters.
        /// SelectedContentTypeString reads its Name and returns null when it is null.
        /// </summary>
        public abstract Interfaces.ICEContentType SelectedContentType { get; set; }

        /// <summary>
        /// Invoked by AddFolderCommand.
        /// </summary>
        public abstract void AddFolder();

        /// <summary>
        /// DeleteFolder calls this with level 0 after removing a folder.
        /// </summary>
        public abstract void RefreshFolder(int selectedFolderLvl);

        #endregion Public Members

        #region Constructor

        /// <summary>
        /// ContentTypes is assigned to the field, not the property, so no {Name} link is added, no
        /// folder check runs and no change notification is raised here.
        /// </summary>
        public BaseFolderTreeViewModel(List<Interfaces.ICEContentType> contentTypes, TreeViewItemViewModel parent, Interfaces.IExportSettings settings)
            : base(parent, false, "")
        {
            this.contentTypes = contentTypes;

            baseSettings = settings;

            Icon = "/Brateria.Enterprise.Common.UI;component/Images/Structure_16.png";
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// A plain get/set with no notification. Assign it before ContentTypes if the folder check
        /// should cover these items.
        /// </summary>
        public List<BaseFolderTreeItemViewModel> FolderTreeViewItems
        {
            get { return folderTreeViewItems; }
            set { folderTreeViewItems = value; }
        }

        public Interfaces.IExportSettings BaseSettings => baseSettings;

        public List<Brateria.Enterprise.Common.Interfaces.ICEContentType> ContentTypes
        {
            get { return contentTypes; }
            // Mutates every content type in the new list. Any type without a field link named
            // {Name} gets one inserted at position 0, marked required and not mapped, so repeated
            // sets never add a second one.
            set
            {
                contentTypes = value;
                foreach (Interfaces.ICEContentType con in ContentTypes)
                {
                    if (!con.FieldLinks.Exists(p => p.Name.Equals("{Name}")))
                    {
                        FieldLink fieldLinkName = new FieldLink("{Name}", "")
                        {
                            IsRequired = true,
                            IsMapped = false
                        };

                        con.FieldLinks.Insert(0, fieldLinkName);
                    }
                }

                if (FolderTreeViewItems != null)
                {
                    foreach (BaseFolderTreeItemViewModel folderItem in FolderTreeViewItems)
                    {
                        Brateria.Enterprise.Common.Interfaces.ICEFolder folder = folderItem.BaseFolder;
                        // Walks down from each item's folder through folder.Folder until null,
                        // checking each level's content type name against the list. Example: with
                        // types A and B and a chain A then C, the check fails on C. It sends an
                        // error naming 'C', raises ContentTypesStringList and returns, so
                        // SelectedContentTypeString gets no notification and later items go
                        // unchecked.
                        while (folder != null)
                        {
                            if (!ContentTypes.Any(p => p.Name.Equals(folder.ContentType.Name)))
                            {
                                MessageHandler.SendError("Save folder content type '" + folder.ContentType.Name + "' cannot be found");

                                OnPropertyChanged("ContentTypesStringList");
                                return;
                            }

                            folder = folder.Folder;
                        }
                    }
                }

                // Reached only when every folder's type was found, or when there are no folder
                // items.
                OnPropertyChanged("ContentTypesStringList");
                OnPropertyChanged("SelectedContentTypeString");
            }
        }

        /// <summary>
        /// Rebuilt on each read from the content type names, in list order. Returns null when
        /// ContentTypes is null.
        /// </summary>
        public List<string> ContentTypesStringList
        {
            get
            {
                if (ContentTypes != null)
                {
                    List<string> contentTypesStringList = new List<string>();

                    foreach (Interfaces.ICEContentType con in ContentTypes)
                        contentTypesStringList.Add(con.Name);

                    return contentTypesStringList;
                }

                return null;
            }
            set
            {
            }
        }

        public string SelectedContentTypeString
        {
            get
            {
                if (this.SelectedContentType is null)
                    return null;

                return this.SelectedContentType.Name;
            }
            // Matches by exact, case-sensitive name. With duplicate names the first one wins, and
            // an unknown name is ignored without any notification.
            set
            {
                if (ContentTypes.Any(p => p.Name.Equals(value)))
                {
                    SelectedContentType = ContentTypes.First(p => p.Name.Equals(value));
                    OnPropertyChanged("SelectedContentTypeString");
                }
            }
        }

        public BaseFolderTreeItemViewModel SelectedFolder
        {
            get { return selectedFolder; }
            // Ignores null and items without a BaseFolder. Otherwise the folder's content type
            // becomes SelectedContentType. SelectedFieldMapping and SelectedContentTypeString are
            // announced again because both derive from the new selection.
            set
            {
                if (value != null && value.BaseFolder != null)
                {
                    selectedFolder = value;

                    SelectedContentType = SelectedFolder.BaseFolder.ContentType;

                    OnPropertyChanged("SelectedFolder");
                    OnPropertyChanged("SelectedFieldMapping");
                    OnPropertyChanged("SelectedContentTypeString");
                }
            }
        }

        /// <summary>
        /// Delegates to the selected item's FolderFieldMappingsVM, so it changes whenever
        /// SelectedFolder does. It is null before any folder is selected.
        /// </summary>
        public BaseFieldMappingsViewModel SelectedFieldMapping
        {
            get
            {
                if (selectedFolder == null)
                    return null;

                return selectedFolder.FolderFieldMappingsVM;
            }
            set
            {
            }
        }

        /// <summary>
        /// Both lists are produced afresh by EnumHelper on each read, from
        /// CEFieldsImportMessageArchive and CEFieldsArchivingValues declared below.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> MessageFieldsList => EnumHelper.GetAllValuesAndDescriptions<CEFieldsImportMessageArchive>();

        public IEnumerable<KeyValuePair<string, string>> ArchivingFieldsList => EnumHelper.GetAllValuesAndDescriptions<CEFieldsArchivingValues>();

        /// <summary>
        /// Created lazily on first read and then reused. Its can-execute predicate always returns
        /// true, so DeleteFolder itself returns when nothing is selected.
        /// </summary>
        public DelegateCommand DeleteFolderCommand
        {
            get
            {
                if (null == this.deleteFolderCommand)
                    this.deleteFolderCommand = new DelegateCommand(param => DeleteFolder(), param => true);

                return deleteFolderCommand;
            }
        }

        /// <summary>
        /// Uses the same lazy pattern as DeleteFolderCommand. Executing it calls the subclass's
        /// AddFolder.
        /// </summary>
        public DelegateCommand AddFolderCommand
        {
            get
            {
                if (null == this.addFolderCommand)
                    this.addFolderCommand = new DelegateCommand(param => AddFolder(), param => true);

                return addFolderCommand;
            }
        }

        #endregion Properties

        #region Private/Protected Methods

        /// <summary>
        /// Does nothing while no folder is selected. Under a folder item, the parent drops its child folder.
        /// Otherwise this is the top folder, so the destination's root folder is cleared. The tree
        /// is then rebuilt from level 0.
        /// </summary>
        private void DeleteFolder()
        {
            if (SelectedFolder == null)
                return;

            // This method does not clear SelectedFolder, so after removal it still refers to the
            // deleted item unless RefreshFolder or a new selection replaces it.
            if (SelectedFolder.Parent is BaseFolderTreeItemViewModel)
                (SelectedFolder.Parent as BaseFolderTreeItemViewModel).BaseFolder.RemoveChildFolder();
            else
                this.BaseSettings.IDestination.Folder = null;

            RefreshFolder(0);

            MessageHandler.SendMessage("Folder removed");
        }

        #endregion Private/Protected Methods
    }
}

namespace Brateria.Enterprise.Common.UI.Gui
{
    /// <summary>
    /// Members feed ArchivingFieldsList. Values are implicit, starting at 0 in declaration order,
    /// so inserting or reordering members changes their numbers.
    /// </summary>
    public enum CEFieldsArchivingValues
    {
        CEArchiveNameMessage,

        CEArchiveNameOriginals,

        CEArchiveNameExported,
    }

    #region CEFieldsError

    public enum CEFieldsError
    {
        CEErrorMessage,

        CEErrorMessageHtml,

        CEErrorStackTrace,

        CEErrorMessageClean,
    }

    #endregion CEFieldsError

    #region CEFieldsReporting

    public enum CEFieldsReporting
    {
        CEReportObjectId,

        CEReportProcessId
    }

    #endregion CEFieldsReporting

    #region CEFieldsKofaxCapture

    public enum CEFieldsKofaxCapture
    {
        CEKCBatchID,

        CEKCBatchName,

        CEKCBatchClass,

        CEKCDocumentID,
    }

    #endregion CEFieldsKofaxCapture

    #region CEFieldsAlfresco

    public enum CEFieldsAlfresco
    {
        CEAlfrescoID
    }

    #endregion CEFieldsAlfresco

    #region CEFieldsClassification

    public enum CEFieldsClassification
    {
        CEClassDocumentType
    }

    #endregion CEFieldsClassification

    #region CEFieldsAnnotation

    public enum CEFieldsAnnotation
    {
        CECounterFile,
    }

    #endregion CEFieldsAnnotation

    #region CEFieldsAnnotationOutput

    public enum CEFieldsAnnotationOutput
    {
        CEAnnotationBarcodeCntr,

        CEAnnotationBarcodeValue,

        CEAnnotationTextCntr,

        CEAnnotationTextValue,
    }

    #endregion CEFieldsAnnotationOutput

    #region CEFieldsGeneral

    public enum CEFieldsGeneral
    {
        CECurrentDate,

        CECurrentTime,

        CETimeStamp,

        CEAccountName,

        CERuleName,

        CEWorkflowName,

        CEGuid,

        CEGuidGlobal,

        CEDocumentIndex,

        CEDocumentIndexGlobal,

        CEPageCount,

        CEUserFileName,

        CEExtDateReceived,

        CEErrorDocumentsList,

        CEErrorDocumentsListHtml,

        CEProcessResultPath,

        CEProcessResultPathFull,

        CEDocumentTagConfirmed,

        CEExtDocumentId,

        CEExtDossierId,

        CEExtSubsetId,

        CEDocumentTextCleaned,
    }

    #endregion CEFieldsGeneral

    #region CEFieldsFunction

    /// <summary>
    /// Each Description gives the call form of its function. For example, CEFunctionMid takes a
    /// field, a start and a length, and CEFunctionFirst takes any number of fields.
    /// </summary>
    public enum CEFieldsFunction
    {
        [Description("CEFunctionLeft[CEField, Length]")]
        CEFunctionLeft,

        [Description("CEFunctionRight[CEField, Length]")]
        CEFunctionRight,

        [Description("CEFunctionMid[CEField, Start, Length]")]
        CEFunctionMid,

        [Description("CEFunctionSplit[CEField, splitString, Index]")]
        CEFunctionSplit,

        [Description("CEFunctionFind[CEField, MatchCount, Regex]")]
        CEFunctionFind,

        [Description("CEFunctionFirst[CEField1,CEField2,...]")]
        CEFunctionFirst,

        [Description("CEFunctionFormat[CEField, FormatterName]")]
        CEFunctionFormat
    }

    #endregion CEFieldsFunction

    #region CEFieldsSeparation

    public enum CEFieldsSeparation
    {
        CESepValue,

        CESepIndex,
    }

    #endregion CEFieldsSeparation

    #region CEFieldsImportMessage

    /// <summary>
    /// Members feed MessageFieldsList.
    /// </summary>
    public enum CEFieldsImportMessageArchive
    {
        CEAccountUserDescription,

        CEAccountUserName,

        CEAccountMailbox,

        CEMessageID,

        CEMessageDateTimeReceived,

        CEMessageSubject,

        CEMessageBody,

        CEMessageFrom,

        CEMessageFromName,

        CEMessageFromAddress,

        CEMessageReplyName,

        CEMessageReplyAddress,

        CEMessageTo,

        CEMessageToName,

        CEMessageToAddress,

        CEOriginalFileName,

        CEOriginalFileNameNoExtension,

        CEOriginalFileNameInit,

        CEOriginalFileNameInitNoExtension,

        CEMessageSrcMailFolder,

        CEMessageDestMailFolder,

        CEMessageFileName,

        CEMessageFileNameNoExtension,

        CEMessageFileNameFull,

        CEMessagePriority,

        CEMessageCategories,

        CEFolderName,

        CEImportObjectName,

        CEParentFolderLvl1,

        CEParentFolderLvl2,

        CEParentFolderLvl3,

        CEProcessResultPath,

        CEProcessResultPathFull,

        CEDocumentTagConfirmed,

        CEWorkflowName,
    }

    /// <summary>
    /// Several names repeat those in CEFieldsImportMessageArchive but sit at other positions. For
    /// example, CEOriginalFileName is 3 here and 15 there.
    /// </summary>
    public enum CEFieldsImportFileArchive
    {
        CEFileDateTimeCreated,

        CEFileDateTimeModified,

        CEFullPath,

        CEOriginalFileName,

        CEOriginalFileNameNoExtension,

        CEFolderName,
        
        CEImportObjectName,

        CEParentFolderLvl1,

        CEParentFolderLvl2,

        CEParentFolderLvl3,
    }

    #endregion CEFieldsImportMessage

    #region CEFieldsImportMessageArchiveGlobal

    /// <summary>
    /// Shares most names with CEFieldsImportMessageArchive but lacks CEMessageToName,
    /// CEMessageToAddress, the two CEOriginalFileNameInit members and CEWorkflowName. As a result,
    /// CEOriginalFileName is 13 here but 15 there.
    /// </summary>
    public enum CEFieldsImportMessagePropertyGlobal
    {
        CEAccountUserDescription,

        CEAccountUserName,

        CEAccountMailbox,

        CEMessageID,

        CEMessageDateTimeReceived,

        CEMessageSubject,

        CEMessageBody,

        CEMessageFrom,

        CEMessageFromName,

        CEMessageFromAddress,

        CEMessageReplyName,

        CEMessageReplyAddress,

        CEMessageTo,

        CEOriginalFileName,

        CEOriginalFileNameNoExtension,

        CEMessageSrcMailFolder,

        CEMessageDestMailFolder,

        CEMessageFileName,

        CEMessageFileNameNoExtension,

        CEMessageFileNameFull,

        CEMessagePriority,

        CEMessageCategories,

        CEFolderName,

        CEImportObjectName,

        CEParentFolderLvl1,

        CEParentFolderLvl2,

        CEParentFolderLvl3,

        CEProcessResultPath,

        CEProcessResultPathFull,

        CEDocumentTagConfirmed,
    }

    #endregion CEFieldsImportMessageArchiveGlobal
}
