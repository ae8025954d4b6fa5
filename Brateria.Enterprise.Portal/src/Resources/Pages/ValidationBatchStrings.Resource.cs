/*
 * Supplies named string constants for the batch validation page, so code can pick a text key by
 * identifier rather than by a typed literal. Most constants hold their own identifier as their
 * value. The names follow a prefix scheme (Action_, Button_, ContextMenu_, Message_,
 * Message_Error_, TrainingIndicator_ and others), and suffixes such as _ToolTip, _Title and
 * _Confirm mark the role of the text. The constants carry no state and depend on no call order.
 * Being const, each value is compiled into any caller that uses it.
 */
namespace Brateria.Enterprise.Portal.Resources.Pages {
    /// <summary>
    /// Holds only const fields, which C# treats as static, so callers write
    /// ValidationBatchStrings.Batch_Title without creating an instance. Because const values are
    /// copied into each compiled caller, changing a value here takes effect in another assembly
    /// only after that assembly is rebuilt. Renaming an identifier breaks callers at compile time
    /// instead, which shows every use that must change. Const strings can also be used in switch
    /// case labels and attribute arguments, which a static readonly field cannot.
    /// </summary>
    public class ValidationBatchStrings {
            
        /// <summary>
        /// Action entries come in pairs: a bare key for the action's label and a matching key with
        /// the _ToolTip suffix. For example, Action_BlackList pairs with Action_BlackList_ToolTip.
        /// Adding a new action means adding both constants, so every caller that shows a label
        /// together with a tooltip finds both keys.
        /// </summary>
        public const string Action_BlackList = "Action_BlackList";
        public const string Action_BlackList_ToolTip = "Action_BlackList_ToolTip";
        public const string Action_ClearAllUnconfidentZones = "Action_ClearAllUnconfidentZones";
        public const string Action_ClearAllUnconfidentZones_ToolTip = "Action_ClearAllUnconfidentZones_ToolTip";
        public const string Action_ClearAllZones = "Action_ClearAllZones";
        public const string Action_ClearAllZones_ToolTip = "Action_ClearAllZones_ToolTip";
        public const string Action_ConfirmValues = "Action_ConfirmValues";
        public const string Action_ConfirmValues_ToolTip = "Action_ConfirmValues_ToolTip";
        public const string Action_DeleteValues = "Action_DeleteValues";
        public const string Action_DeleteValues_ToolTip = "Action_DeleteValues_ToolTip";
        public const string Action_Extrapolate = "Action_Extrapolate";
        public const string Action_Extrapolate_ToolTip = "Action_Extrapolate_ToolTip";
        public const string Action_SetDescriptionValue = "Action_SetDescriptionValue";
        public const string Action_SetDescriptionValue_ToolTip = "Action_SetDescriptionValue_ToolTip";
        /// <summary>
        /// The four Action_Sub_ keys name scopes: all documents, all invalid documents, the current
        /// document and the current page. They have no _ToolTip partners. Their names line up with
        /// the four Message_Part_ keys further down, so a scope picked under one prefix has a
        /// matching key under the other.
        /// </summary>
        public const string Action_Sub_AllDocuments = "Action_Sub_AllDocuments";
        public const string Action_Sub_AllInvalidDocuments = "Action_Sub_AllInvalidDocuments";
        public const string Action_Sub_CurrentDocument = "Action_Sub_CurrentDocument";
        public const string Action_Sub_CurrentPage = "Action_Sub_CurrentPage";
        public const string Action_Undo = "Action_Undo";
        public const string Action_Undo_ToolTip = "Action_Undo_ToolTip";
        public const string Action_WhiteList = "Action_WhiteList";
        public const string Action_WhiteList_ToolTip = "Action_WhiteList_ToolTip";
        /// <summary>
        /// Keys ending in _Title name headings such as actions, batch and batch close. They sit
        /// among the Action_ and Button_ keys because the list is sorted by name, not grouped by
        /// use.
        /// </summary>
        public const string Actions_Title = "Actions_Title";
        public const string Batch_Title = "Batch_Title";
        public const string BatchClose_Title = "BatchClose_Title";
        /// <summary>
        /// Button_ keys are mostly tooltips, named Button_&lt;area&gt;_&lt;operation&gt;_ToolTip.
        /// For example, Button_Actions_Collapse_ToolTip and Button_Actions_Expand_ToolTip cover the
        /// two states of one toggle, so a caller switching state switches keys. Declaration order
        /// has no effect on behaviour, so a new key can go anywhere. This block keeps alphabetical
        /// order, which makes it easy to spot an existing key before adding a near-duplicate.
        /// </summary>
        public const string Button_Actions_Collapse_ToolTip = "Button_Actions_Collapse_ToolTip";
        public const string Button_Actions_Expand_ToolTip = "Button_Actions_Expand_ToolTip";
        public const string Button_Batch_Close_ToolTip = "Button_Batch_Close_ToolTip";
        public const string Button_Batch_Save_ToolTip = "Button_Batch_Save_ToolTip";
        /// <summary>
        /// The Box keys come in Increase/Decrease pairs for two dimensions, Top and Height, which
        /// gives four keys in all. A new dimension would need both of its directions added.
        /// </summary>
        public const string Button_Box_DecreaseHeight_ToolTip = "Button_Box_DecreaseHeight_ToolTip";
        public const string Button_Box_DecreaseTop_ToolTip = "Button_Box_DecreaseTop_ToolTip";
        public const string Button_Box_IncreaseHeight_ToolTip = "Button_Box_IncreaseHeight_ToolTip";
        public const string Button_Box_IncreaseTop_ToolTip = "Button_Box_IncreaseTop_ToolTip";
        /// <summary>
        /// Button_Cancel is a bare label key and Button_Cancel_ToolTip is its tooltip.
        /// Button_Execute, Button_Save, Button_Yes and Button_No have no tooltip partner here.
        /// </summary>
        public const string Button_Cancel = "Button_Cancel";
        public const string Button_Cancel_ToolTip = "Button_Cancel_ToolTip";
        public const string Button_Document_Delete_ToolTip = "Button_Document_Delete_ToolTip";
        public const string Button_Document_DownloadOrgDoc_ToolTip = "Button_Document_DownloadOrgDoc_ToolTip";
        public const string Button_Document_DownloadPDF_ToolTip = "Button_Document_DownloadPDF_ToolTip";
        public const string Button_Document_GenerateHQImage_ToolTip = "Button_Document_GenerateHQImage_ToolTip";
        public const string Button_Document_Next_ToolTip = "Button_Document_Next_ToolTip";
        public const string Button_Document_Previous_ToolTip = "Button_Document_Previous_ToolTip";
        public const string Button_Document_Rename_ToolTip = "Button_Document_Rename_ToolTip";
        public const string Button_Documents_Collapse_ToolTip = "Button_Documents_Collapse_ToolTip";
        public const string Button_Documents_Expand_ToolTip = "Button_Documents_Expand_ToolTip";
        /// <summary>
        /// The DocumentStructure keys give three separate tooltips: all documents, current document
        /// and document only. A caller picks one key per option.
        /// </summary>
        public const string Button_DocumentStructure_AllDocs_ToolTip = "Button_DocumentStructure_AllDocs_ToolTip";
        public const string Button_DocumentStructure_CurrentDoc_ToolTip = "Button_DocumentStructure_CurrentDoc_ToolTip";
        public const string Button_DocumentStructure_DocOnly_ToolTip = "Button_DocumentStructure_DocOnly_ToolTip";
        public const string Button_Dossier_CloseBatch_ToolTip = "Button_Dossier_CloseBatch_ToolTip";
        public const string Button_Dossier_SaveBatch_ToolTip = "Button_Dossier_SaveBatch_ToolTip";
        public const string Button_Execute = "Button_Execute";
        public const string Button_Fields_ShowAll_ToolTip = "Button_Fields_ShowAll_ToolTip";
        public const string Button_Help_ToolTip = "Button_Help_ToolTip";
        /// <summary>
        /// One Location tooltip key exists for each of four sides: Bottom, Left, Right and Top.
        /// </summary>
        public const string Button_Location_Bottom_ToolTip = "Button_Location_Bottom_ToolTip";
        public const string Button_Location_Left_ToolTip = "Button_Location_Left_ToolTip";
        public const string Button_Location_Right_ToolTip = "Button_Location_Right_ToolTip";
        public const string Button_Location_Top_ToolTip = "Button_Location_Top_ToolTip";
        /// <summary>
        /// The Mode keys pair Panning with Selection and ZoneLock with ZoneUnlock. A control that
        /// switches between the two members of a pair swaps between the matching keys.
        /// </summary>
        public const string Button_Mode_Panning_ToolTip = "Button_Mode_Panning_ToolTip";
        public const string Button_Mode_Selection_ToolTip = "Button_Mode_Selection_ToolTip";
        public const string Button_Mode_ZoneLock_ToolTip = "Button_Mode_ZoneLock_ToolTip";
        public const string Button_Mode_ZoneUnlock_ToolTip = "Button_Mode_ZoneUnlock_ToolTip";
        public const string Button_Options_ToolTip = "Button_Options_ToolTip";
        /// <summary>
        /// The Page keys include opposite operations: Confirm against Unconfirm, and Delete against
        /// Delete_Undo. They also cover navigation to the first, last, next and previous page.
        /// </summary>
        public const string Button_Page_Confirm_ToolTip = "Button_Page_Confirm_ToolTip";
        public const string Button_Page_Delete_ToolTip = "Button_Page_Delete_ToolTip";
        public const string Button_Page_Delete_Undo_ToolTip = "Button_Page_Delete_Undo_ToolTip";
        public const string Button_Page_First_ToolTip = "Button_Page_First_ToolTip";
        public const string Button_Page_Last_ToolTip = "Button_Page_Last_ToolTip";
        public const string Button_Page_Next_ToolTip = "Button_Page_Next_ToolTip";
        public const string Button_Page_Previous_ToolTip = "Button_Page_Previous_ToolTip";
        public const string Button_Page_Unconfirm_ToolTip = "Button_Page_Unconfirm_ToolTip";
        /// <summary>
        /// The four Resize tooltip keys, AutoZoom, FullPage, Pagewidth and RetainCurrentZoom, sit
        /// beside a separate set of Zoom keys further down. Each key is a distinct string, so one
        /// set can be edited without touching the other.
        /// </summary>
        public const string Button_Resize_AutoZoom_ToolTip = "Button_Resize_AutoZoom_ToolTip";
        public const string Button_Resize_FullPage_ToolTip = "Button_Resize_FullPage_ToolTip";
        public const string Button_Resize_Pagewidth_ToolTip = "Button_Resize_Pagewidth_ToolTip";
        public const string Button_Resize_RetainCurrentZoom_ToolTip = "Button_Resize_RetainCurrentZoom_ToolTip";
        public const string Button_Result_Next_ToolTip = "Button_Result_Next_ToolTip";
        public const string Button_Result_Previous_ToolTip = "Button_Result_Previous_ToolTip";
        public const string Button_Save = "Button_Save";
        /// <summary>
        /// Button_Start_Search_ToolTip and Button_Search_Start_ToolTip differ only in word order,
        /// and their values differ the same way. Each is a separate key, so a caller gets the text
        /// for the exact key it names. Start_Search_ToolTip further down is a third distinct key.
        /// </summary>
        public const string Button_Start_Search_ToolTip = "Button_Start_Search_ToolTip";
        public const string Button_Search_Start_ToolTip = "Button_Search_Start_ToolTip";
        public const string Button_Search_Clear_ToolTip = "Button_Search_Clear_ToolTip";
        public const string Button_Zone_DescriptionValue_ToolTip = "Button_Zone_DescriptionValue_ToolTip";
        public const string Button_Zone_FieldName_ToolTip = "Button_Zone_FieldName_ToolTip";
        public const string Button_Zone_NoHeader_ToolTip = "Button_Zone_NoHeader_ToolTip";
        public const string Button_Zone_Preview_ToolTip = "Button_Zone_Preview_ToolTip";
        /// <summary>
        /// The Zoom tooltip keys cover area, full page, in, out, page, page width, width and zone.
        /// Several of these names overlap with the Resize keys above, but every value is unique.
        /// </summary>
        public const string Button_Zoom_Area_ToolTip = "Button_Zoom_Area_ToolTip";
        public const string Button_Zoom_FullPage_ToolTip = "Button_Zoom_FullPage_ToolTip";
        public const string Button_Zoom_In_ToolTip = "Button_Zoom_In_ToolTip";
        public const string Button_Zoom_Out_ToolTip = "Button_Zoom_Out_ToolTip";
        public const string Button_Zoom_Page_ToolTip = "Button_Zoom_Page_ToolTip";
        public const string Button_Zoom_PageWidth_ToolTip = "Button_Zoom_PageWidth_ToolTip";
        public const string Button_Zoom_Width_ToolTip = "Button_Zoom_Width_ToolTip";
        public const string Button_Zoom_Zone_ToolTip = "Button_Zoom_Zone_ToolTip";
        public const string Button_Add = "Button_Add_ToolTip";
        public const string Button_Clear = "Button_Clear_ToolTip";
        /// <summary>
        /// Button_No and Button_Yes have no _ToolTip suffix, so they name answer labels rather than
        /// hover text.
        /// </summary>
        public const string Button_No = "Button_No";
        public const string Button_Yes = "Button_Yes";
        public const string Button_Edit_ToolTip = "Button_Edit_ToolTip";
        /// <summary>
        /// Close and Fields carry no prefix, and their values are the single words themselves.
        /// Constant names are scoped to this class, so they do not clash with identifiers of the
        /// same name in other classes.
        /// </summary>
        public const string Close = "Close";
        public const string Fields = "Fields";
        /// <summary>
        /// ContextMenu_ keys are split by target: Document entries cover duplicate, merge with
        /// previous, reclassify and remove, while Page entries cover remove and two split variants.
        /// The split variants differ by whether fields are cleared or copied.
        /// </summary>
        public const string ContextMenu_Document_Duplicate = "ContextMenu_Document_Duplicate";
        public const string ContextMenu_Document_MergePrevious = "ContextMenu_Document_MergePrevious";
        public const string ContextMenu_Document_Reclassify = "ContextMenu_Document_Reclassify";
        public const string ContextMenu_Document_Remove = "ContextMenu_Document_Remove";
        public const string ContextMenu_Page_Remove = "ContextMenu_Page_Remove";
        public const string ContextMenu_Page_SplitClearFields = "ContextMenu_Page_SplitClearFields";
        public const string ContextMenu_Page_SplitCopyFields = "ContextMenu_Page_SplitCopyFields";
        /// <summary>
        /// Document_ keys are singular, and Documents_Title is a separate plural key. A caller must
        /// name the exact one it needs, since a lookup by a nearby key finds a different entry.
        /// </summary>
        public const string Document_Next = "Document_Next";
        public const string Document_Previous = "Document_Previous";
        public const string Document_Title = "Document_Title";
        public const string Documents_Title = "Documents_Title";
        public const string DocumentStructure_Title = "DocumentStructure_Title";
        public const string Dossier_Title = "Dossier_Title";
        public const string FieldsLocation_Title = "FieldsLocation_Title";
        /// <summary>
        /// The Fields_Header_ keys name column headings. There are seven of them: DescriptionValue,
        /// DisplayValue, Field, Value, Type, NoHeader and FieldName.
        /// </summary>
        public const string Fields_Header_DescriptionValue = "Fields_Header_DescriptionValue";
        public const string Fields_Header_DisplayValue = "Fields_Header_DisplayValue";
        public const string Fields_Header_Field = "Fields_Header_Field";
        public const string Fields_Header_Value = "Fields_Header_Value";
        public const string FieldsCollection_Title = "FieldsCollection_Title";
        public const string Fields_Header_Type = "Fields_Header_Type";
        public const string Fields_Header_NoHeader = "Fields_Header_NoHeader";
        public const string Fields_Header_FieldName = "Fields_Header_FieldName";
        /// <summary>
        /// FreeText has three forms: a bare key, an _Option key and a _ToolTip key. Predefined
        /// further down has only the bare and _ToolTip forms.
        /// </summary>
        public const string FreeText = "FreeText";
        public const string FreeText_Option = "FreeText_Option";
        public const string FreeText_ToolTip = "FreeText_ToolTip";
        public const string Languages_Title = "Languages_Title";
        /// <summary>
        /// Message_ keys name message texts. Sub-prefixes group them further: Message_Error_,
        /// Message_Spinner_, Message_Undo_, Message_Part_ and Message_ScriptError_.
        /// </summary>
        public const string Message_Batch_Save = "Message_Batch_Save";
        public const string Message_BlackList_Zones_Result = "Message_BlackList_Zones_Result";
        /// <summary>
        /// The close-batch prompt uses a _Confirm key beside a _Title key. The remove-document and
        /// remove-page prompts below follow the same two-key pattern, so a caller asking for one
        /// needs both.
        /// </summary>
        public const string Message_CloseBatch_Confirm = "Message_CloseBatch_Confirm";
        public const string Message_CloseBatch_Title = "Message_CloseBatch_Title";
        /// <summary>
        /// Message_Error_ keys in this stretch follow alphabetical order, except at the very end.
        /// More Message_Error_ keys appear after the main sorted list, so a search for an error key
        /// must cover the whole class.
        /// </summary>
        public const string Message_Error_BatchChangedExternally = "Message_Error_BatchChangedExternally";
        public const string Message_Error_BatchClosing = "Message_Error_BatchClosing";
        public const string Message_Error_BatchFieldsLoad = "Message_Error_BatchFieldsLoad";
        public const string Message_Error_BatchOpenAlready = "Message_Error_BatchOpenAlready";
        public const string Message_Error_BatchOpening = "Message_Error_BatchOpening";
        public const string Message_Error_BatchRejecting = "Message_Error_BatchRejecting";
        public const string Message_Error_BatchSaving = "Message_Error_BatchSaving";
        public const string Message_Error_BatchSuspending = "Message_Error_BatchSuspending";
        public const string Message_Error_BatchAccess = "Message_Error_BatchAccess";
        public const string Message_Error_BlackList = "Message_Error_BlackList";
        public const string Message_Error_Confirmation = "Message_Error_Confirmation";
        public const string Message_Error_DeleteField = "Message_Error_DeleteField";
        public const string Message_Error_DialogLookup = "Message_Error_DialogLookup";
        public const string Message_Error_DocumentFieldsLoad = "Message_Error_DocumentFieldsLoad";
        public const string Message_Error_DocumentValidationFailed = "Message_Error_DocumentValidationFailed";
        public const string Message_Error_DocumentValidation_Mismatch = "Message_Error_DocumentValidation_Mismatch";
        public const string Message_Error_DownloadOriginalMail = "Message_Error_DownloadOriginalMail";
        public const string Message_Error_DownloadOriginalDocument = "Message_Error_DownloadOriginalDocument";
        public const string Message_Error_DownloadPDFDocument = "Message_Error_DownloadPDFDocument";
        public const string Message_Error_EmptyDocuments = "Message_Error_EmptyDocuments";
        public const string Message_Error_Extrapolation = "Message_Error_Extrapolation";
        public const string Message_Error_ExtrapolationIncompatibility = "Message_Error_ExtrapolationIncompatibility";
        public const string Message_Error_FieldValidation = "Message_Error_FieldValidation";
        public const string Message_Error_HQImageCreate = "Message_Error_HQImageCreate";
        public const string Message_Error_HQImageOriginalDocumentNotPDF = "Message_Error_HQImageOriginalDocumentNotPDF";
        public const string Message_Error_HQImageRead = "Message_Error_HQImageRead";
        public const string Message_Error_MissingOriginalImportedObject = "Message_Error_MissingOriginalImportedObject";
        public const string Message_Error_NoOriginalDocumentFile = "Message_Error_NoOriginalDocumentFile";
        public const string Message_Error_RemovingDocument = "Message_Error_RemovingDocument";
        public const string Message_Error_RenamingDocument = "Message_Error_RenamingDocument";
        public const string Message_Error_Script = "Message_Error_Script";
        public const string Message_Error_SearchContent = "Message_Error_SearchContent";
        public const string Message_Error_TempExportField = "Message_Error_TempExportField";
        public const string Message_Error_WhiteList = "Message_Error_WhiteList";
        public const string Message_Error_WhiteListIncompatibility = "Message_Error_WhiteListIncompatibility";
        public const string Message_Error_ZoneDeletion = "Message_Error_ZoneDeletion";
        public const string Message_Error_PageTextLoad = "Message_Error_PageTextLoad";
        public const string Message_Error_View_Update = "Message_Error_View_Update";
        public const string Message_Error_Lookup = "Message_Error_Lookup";
        /// <summary>
        /// Result keys such as Message_Extrapolation_Result, Message_WhiteList_Result and
        /// Message_SearchContent_Result are separate from the Message_Error_ keys for the same
        /// operations. A caller chooses the error key or the result key depending on how the
        /// operation ended.
        /// </summary>
        public const string Message_Extrapolation_Result = "Message_Extrapolation_Result";
        /// <summary>
        /// The Message_Field keys about training and extraction come in opposing pairs. Examples
        /// are NotEnabledForTraining against NowEnabledForTraining, and RemovedForTraining against
        /// NotRemovedFromTraining.
        /// </summary>
        public const string Message_FieldNeverUsedForExtraction = "Message_FieldNeverUsedForExtraction";
        public const string Message_FieldNotEnabledForTraining = "Message_FieldNotEnabledForTraining";
        public const string Message_FieldNotLinkedNoTraining = "Message_FieldNotLinkedNoTraining";
        public const string Message_FieldNotRemovedForExtraction = "Message_FieldNotRemovedForExtraction";
        public const string Message_FieldNotRemovedFromTraining = "Message_FieldNotRemovedFromTraining";
        public const string Message_FieldNotValid = "Message_FieldNotValid";
        public const string Message_FieldNowEnabledForTraining = "Message_FieldNowEnabledForTraining";
        public const string Message_FieldRemovedForTraining = "Message_FieldRemovedForTraining";
        /// <summary>
        /// The ForceField prompt uses three keys: a body key, a _Title key and a _Confirm key.
        /// </summary>
        public const string Message_ForceField = "Message_ForceField";
        public const string Message_ForceField_Title = "Message_ForceField_Title";
        public const string Message_ForceField_Confirm = "Message_ForceField_Confirm";
        /// <summary>
        /// The four Message_Part_ keys match the Action_Sub_ scopes: all documents, current
        /// document, current page and invalid documents.
        /// </summary>
        public const string Message_Part_AllDocuments = "Message_Part_AllDocuments";
        public const string Message_Part_CurrentDocument = "Message_Part_CurrentDocument";
        public const string Message_Part_CurrentPage = "Message_Part_CurrentPage";
        public const string Message_Part_InvalidDocuments = "Message_Part_InvalidDocuments";
        public const string Message_RemoveDocument_Confirm = "Message_RemoveDocument_Confirm";
        public const string Message_RemoveDocument_Title = "Message_RemoveDocument_Title";
        public const string Message_RemovePage_Confirm = "Message_RemovePage_Confirm";
        public const string Message_RemovePage_Title = "Message_RemovePage_Title";
        /// <summary>
        /// The Message_Spinner_ keys each name a progress state, one for generating an image and
        /// four for the Process_ stages.
        /// </summary>
        public const string Message_Spinner_GenerateHQImage = "Message_Spinner_GenerateHQImage";
        public const string Message_Spinner_Process_DocumentLoaded = "Message_Spinner_Process_DocumentLoaded";
        public const string Message_Spinner_Process_BatchLoaded = "Message_Spinner_Process_BatchLoaded";
        public const string Message_Spinner_Process_DocumentValidated = "Message_Spinner_Process_DocumentValidated";
        public const string Message_Spinner_Process_BatchClosed = "Message_Spinner_Process_BatchClosed";
        public const string Message_SearchContent_Result = "Message_SearchContent_Result";
        public const string Message_Table_Lookup_Title = "Message_Table_Lookup_Title";
        public const string Message_TableCannotBeEmpty = "Message_TableCannotBeEmpty";
        /// <summary>
        /// There is one Message_Undo_ key for each kind of undoable change named here: add, assign,
        /// blacklist, confirm, description value and remove.
        /// </summary>
        public const string Message_Undo_Add = "Message_Undo_Add";
        public const string Message_Undo_Assign = "Message_Undo_Assign";
        public const string Message_Undo_BlackList = "Message_Undo_BlackList";
        public const string Message_Undo_Confirm = "Message_Undo_Confirm";
        public const string Message_Undo_DescriptionValue = "Message_Undo_DescriptionValue";
        public const string Message_Undo_Remove = "Message_Undo_Remove";
        public const string Message_WhiteList_Result = "Message_WhiteList_Result";
        public const string Message_Zones_Confirmed = "Message_Zones_Confirmed";
        public const string Message_Zones_Deleted = "Message_Zones_Deleted";
        public const string NewDocumentName = "NewDocumentName";
        public const string Notes = "Notes";
        public const string Options_Title = "Options_Title";
        public const string PageText_DeleteOrMoveBatch_Title = "PageText_DeleteOrMoveBatch_Title";
        public const string Predefined = "Predefined";
        public const string Predefined_ToolTip = "Predefined_ToolTip";
        public const string RefusalGround_Title = "RefusalGround_Title";
        public const string Reject = "Reject";
        public const string RenameDocument_Title = "RenameDocument_Title";
        public const string Result_Next = "Result_Next";
        public const string Result_Previous = "Result_Previous";
        public const string Search_Header_Document = "Search_Header_Document";
        public const string Search_Header_Found = "Search_Header_Found";
        public const string Search_Header_Page = "Search_Header_Page";
        public const string Search_Placeholder = "Search_Placeholder";
        public const string SearchDocuments_Title = "SearchDocuments_Title";
        public const string Settings_Edit_Title = "Settings_Edit_Title";
        public const string Start_Search_ToolTip = "Start_Search_ToolTip";
        public const string SuspendAndSave = "SuspendAndSave";
        public const string SuspendNoSave = "SuspendNoSave";
        /// <summary>
        /// The six TrainingIndicator_ keys are tooltips for separate states: can be trained, has no
        /// linked zone, was trained, will be removed, will be trained and will never be extracted.
        /// </summary>
        public const string TrainingIndicator_FieldCanBeTrained_ToolTip = "TrainingIndicator_FieldCanBeTrained_ToolTip";
        public const string TrainingIndicator_FieldHasNoLinkedZone_ToolTip = "TrainingIndicator_FieldHasNoLinkedZone_ToolTip";
        public const string TrainingIndicator_FieldWasTrained_ToolTip = "TrainingIndicator_FieldWasTrained_ToolTip";
        public const string TrainingIndicator_FieldWillBeRemoved_ToolTip = "TrainingIndicator_FieldWillBeRemoved_ToolTip";
        public const string TrainingIndicator_FieldWillBeTrained_ToolTip = "TrainingIndicator_FieldWillBeTrained_ToolTip";
        public const string TrainingIndicator_FieldWillNeverBeExtracted_ToolTip = "TrainingIndicator_FieldWillNeverBeExtracted_ToolTip";
        public const string Zone_Title = "Zone_Title";
        public const string Zoom_Title = "Zoom_Title";
        /// <summary>
        /// From here the keys are no longer in alphabetical order. Declaration order has no effect,
        /// so they behave the same as the sorted keys above.
        /// </summary>
        public const string Message_Error_NoValidDocuments = "Message_Error_NoValidDocuments";
        /// <summary>
        /// The ScriptError keys pair a _Title key with one key for each batch outcome: reject,
        /// delete, move to error and move to processed.
        /// </summary>
        public const string Message_ScriptError_Title = "Message_ScriptError_Title";
        public const string Message_ScriptError_BatchReject = "Message_ScriptError_BatchReject";
        public const string Message_ScriptError_BatchDelete = "Message_ScriptError_BatchDelete";
        public const string Message_ScriptError_BatchMoveToError = "Message_ScriptError_BatchMoveToError";
        public const string Message_ScriptError_BatchMoveToProcessed = "Message_ScriptError_BatchMoveToProcessed";
        public const string Message_Error_BatchDeletion = "Message_Error_BatchDeletion";
        public const string Message_Error_AutoLoadNextBatch = "Message_Error_AutoLoadNextBatch";
        public const string Message_Error_TempOcrFileExists = "Message_Error_TempOcrFileExists";
        /// <summary>
        /// Two connection-lost keys exist, with and without the NoSave suffix. A caller chooses one
        /// depending on whether saving happened.
        /// </summary>
        public const string Message_ConnectionLost = "Message_ConnectionLost";
        public const string Message_ConnectionLostNoSave = "Message_ConnectionLostNoSave";
        public const string Message_Error_BatchNotFound = "Message_Error_BatchNotFound";
        public const string Message_Error_LogEndProcessStep = "Message_Error_LogEndProcessStep";
        public const string Message_Error_AssemblyFileNotFound = "Message_Error_AssemblyFileNotFound";
        public const string Message_Error_ScriptingAssemblyNotLoaded = "Message_Error_ScriptingAssemblyNotLoaded";
        public const string Message_Error_UnhandledDatabaseType = "Message_Error_UnhandledDatabaseType";
        public const string Message_Error_GeneralError = "Message_Error_GeneralError";
        public const string Message_Error_WordsNotCollected = "Message_Error_WordsNotCollected";
        public const string Message_Error_ImageLoad = "Message_Error_ImageLoad";
        public const string Message_Error_ShowDocumentNote = "Message_Error_ShowDocumentNote";
        public const string Message_Error_ReclassifyDocument = "Message_Error_ReclassifyDocument";
        /// <summary>
        /// The Confirm_BatchCloseFailed_ keys add a _Title key and two case keys, _Empty and
        /// _Invalid. Each case has its own text.
        /// </summary>
        public const string Confirm_BatchCloseFailed_Title = "Confirm_BatchCloseFailed_Title";
        public const string Confirm_BatchCloseFailed_Empty = "Confirm_BatchCloseFailed_Empty";
        public const string Confirm_BatchCloseFailed_Invalid = "Confirm_BatchCloseFailed_Invalid";
        public const string Message_Error_MappedFieldNotExists = "Message_Error_MappedFieldNotExists";
        public const string Message_Error_UnhandledValidationGridAction = "Message_Error_UnhandledValidationGridAction";
        /// <summary>
        /// The Table_ tooltip keys cover adding one row, removing one row and removing all rows.
        /// Message_TableCannotBeEmpty above is a separate message key, not a tooltip.
        /// </summary>
        public const string Table_AddRow_ToolTip = "Table_AddRow_ToolTip";
        public const string Table_RemoveRow_ToolTip = "Table_RemoveRow_ToolTip";
        public const string Table_RemoveAllRows_ToolTip = "Table_RemoveAllRows_ToolTip";
        /// <summary>
        /// Message_Loading and Message_MissingFields close the list. They use the plain Message_
        /// prefix with no sub-group.
        /// </summary>
        public const string Message_Loading = "Message_Loading";
        public const string Message_MissingFields = "Message_MissingFields";
    }
}
