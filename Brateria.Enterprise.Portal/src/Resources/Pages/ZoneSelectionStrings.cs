/*
 * Declares public string constants that serve as text keys, so other code can name a key through a
 * compiler-checked identifier instead of repeating a string literal. Most values come from nameof,
 * which makes each value exactly its own identifier: Button_Ok holds "Button_Ok", and renaming a
 * constant by refactoring renames its key too. A few are written as literals; most of those match
 * their identifiers, but some differ from their identifier or share another constant's value. The
 * class holds no state or behavior, and as const fields every value is fixed at compile time and
 * copied into the code that uses it.
 */
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Resources.Pages
{
    /// <summary>
    /// Being static, the class cannot be instantiated or inherited and has no instance members, so
    /// callers write ZoneSelectionStrings.Button_Save, which evaluates to "Button_Save".
    /// Declaration order has no effect, because no constant is computed from another constant's
    /// value. Because these are compile-time constants, they can also appear where C# requires
    /// constants, such as attribute arguments and switch case labels.
    /// </summary>
    public static class ZoneSelectionStrings
    {
        /// <summary>
        /// Action entries come in label and tooltip pairs. The plain constant is the key for the
        /// action itself, and its _ToolTip twin is the same string with that suffix. So
        /// Action_BlackList yields "Action_BlackList" and its twin yields
        /// "Action_BlackList_ToolTip". Code can build one key from the other by appending
        /// "_ToolTip" only where both constants exist.
        /// </summary>
        public const string Action_BlackList = nameof(Action_BlackList);
        public const string Action_BlackList_ToolTip = nameof(Action_BlackList_ToolTip);

        /// <summary>
        /// Because the value comes from nameof, renaming Action_ClearAllUnconfidentZones also
        /// changes the string it produces. After such a rename, no reference to this constant
        /// yields the old key "Action_ClearAllUnconfidentZones" any more.
        /// </summary>
        public const string Action_ClearAllUnconfidentZones = nameof(Action_ClearAllUnconfidentZones);
        public const string Action_ClearAllUnconfidentZones_ToolTip = nameof(Action_ClearAllUnconfidentZones_ToolTip);

        /// <summary>
        /// "Action_ClearAllZones" and "Action_ClearAllUnconfidentZones" both begin with
        /// Action_ClearAll but differ as whole strings. A whole-string comparison therefore tells
        /// them apart, while a prefix check on "Action_ClearAll" would match both.
        /// </summary>
        public const string Action_ClearAllZones = nameof(Action_ClearAllZones);
        public const string Action_ClearAllZones_ToolTip = nameof(Action_ClearAllZones_ToolTip);

        /// <summary>
        /// The confirm and delete actions follow the same pair rule. Message_DeleteValues_Confirm,
        /// declared among the messages, is a separate string. The action label, its tooltip and
        /// that confirmation text are therefore three independent keys.
        /// </summary>
        public const string Action_ConfirmValues = nameof(Action_ConfirmValues);
        public const string Action_ConfirmValues_ToolTip = nameof(Action_ConfirmValues_ToolTip);

        public const string Action_DeleteValues = nameof(Action_DeleteValues);
        public const string Action_DeleteValues_ToolTip = nameof(Action_DeleteValues_ToolTip);

        /// <summary>
        /// Action_Comment and the Action_PageComment pair declared further down hold different
        /// strings ("Action_Comment" versus "Action_PageComment"). Text set for one key does not
        /// carry over to the other.
        /// </summary>
        public const string Action_Comment = nameof(Action_Comment);
        public const string Action_Comment_ToolTip = nameof(Action_Comment_ToolTip);

        /// <summary>
        /// Extrapolation appears under several prefixes in this class: this action pair,
        /// Message_Error_Extrapolation, Message_Error_ExtrapolationIncompatibility,
        /// Message_Extrapolation_Result and two Message_Spinner_Extrapolating entries. Each is its
        /// own key.
        /// </summary>
        public const string Action_Extrapolate = nameof(Action_Extrapolate);
        public const string Action_Extrapolate_ToolTip = nameof(Action_Extrapolate_ToolTip);

        /// <summary>
        /// "Action_SetDescriptionValue" is distinct from Button_Zone_DescriptionValue_ToolTip,
        /// Fields_Header_DescriptionValue and Message_Undo_DescriptionValue. All four contain
        /// DescriptionValue, but none shares a value with another.
        /// </summary>
        public const string Action_SetDescriptionValue = nameof(Action_SetDescriptionValue);
        public const string Action_SetDescriptionValue_ToolTip = nameof(Action_SetDescriptionValue_ToolTip);

        /// <summary>
        /// Unlike the action entries around them, these four have no _ToolTip twins. Their scope
        /// words recur in the BwListing_Option_ and Message_Part_ families, yet
        /// "Action_Sub_CurrentPage", "BwListing_Option_CurrentPage" and "Message_Part_CurrentPage"
        /// are three separate keys, so each can carry different text.
        /// </summary>
        public const string Action_Sub_AllDocuments = nameof(Action_Sub_AllDocuments);
        public const string Action_Sub_AllInvalidDocuments = nameof(Action_Sub_AllInvalidDocuments);
        public const string Action_Sub_CurrentDocument = nameof(Action_Sub_CurrentDocument);
        public const string Action_Sub_CurrentPage = nameof(Action_Sub_CurrentPage);

        /// <summary>
        /// The undo action pair is independent of the seven Message_Undo_ keys and of
        /// Message_Confirm_Undo declared later. Their values share no full string.
        /// </summary>
        public const string Action_Undo = nameof(Action_Undo);
        public const string Action_Undo_ToolTip = nameof(Action_Undo_ToolTip);

        /// <summary>
        /// The whitelist pair mirrors the blacklist pair, with the same label/tooltip shape. The
        /// message keys around them differ in shape, though: Message_WhiteList_Result has no Zones
        /// segment, while Message_BlackList_Zones_Result does.
        /// </summary>
        public const string Action_WhiteList = nameof(Action_WhiteList);
        public const string Action_WhiteList_ToolTip = nameof(Action_WhiteList_ToolTip);

        /// <summary>
        /// "Actions_Title" starts with "Actions_", not "Action_". A prefix match on "Action_" does
        /// not include it, even though it sits among the action keys.
        /// </summary>
        public const string Actions_Title = nameof(Actions_Title);

        /// <summary>
        /// Action_DeleteSelectedZones has no _ToolTip companion in this class, so appending the
        /// suffix to it yields a string that no constant here holds.
        /// </summary>
        public const string Action_DeleteSelectedZones = nameof(Action_DeleteSelectedZones);

        /// <summary>
        /// Button_Row_Add uses the singular "Row" and Button_Rows_Clear the plural "Rows". Their
        /// values keep that difference, so code must use each name exactly as declared.
        /// </summary>
        public const string Button_Row_Add = nameof(Button_Row_Add);

        public const string Button_Rows_Clear = nameof(Button_Rows_Clear);

        /// <summary>
        /// Button_No, Button_Yes, Button_Execute, Button_Ok, Button_Save and Button_Add are
        /// label-only keys. Among these plain button labels, only Button_Cancel also has a _ToolTip
        /// twin.
        /// </summary>
        public const string Button_No = nameof(Button_No);

        public const string Button_Yes = nameof(Button_Yes);

        public const string Button_Cancel = nameof(Button_Cancel);

        public const string Button_Cancel_ToolTip = nameof(Button_Cancel_ToolTip);

        public const string Button_Execute = nameof(Button_Execute);

        public const string Button_Ok = nameof(Button_Ok);

        /// <summary>
        /// Button_Help_ToolTip is a tooltip key with no plain Button_Help label constant beside it.
        /// The same holds for the search start, clear and switch tooltips and for
        /// Button_SelectAllDocuments_ToolTip.
        /// </summary>
        public const string Button_Help_ToolTip = nameof(Button_Help_ToolTip);

        public const string Button_Save = nameof(Button_Save);

        /// <summary>
        /// "Button_Search_Start_ToolTip" and Start_Search_ToolTip, declared among the search keys,
        /// use the same words in a different order. They are two distinct strings.
        /// </summary>
        public const string Button_Search_Start_ToolTip = nameof(Button_Search_Start_ToolTip);
        public const string Button_Search_Clear_ToolTip = nameof(Button_Search_Clear_ToolTip);

        public const string Button_Add = nameof(Button_Add);

        /// <summary>
        /// The RemoveTag label and tooltip are separate from Message_RemoveTag_Confirm,
        /// Message_RemoveTag_Title and Message_Error_RemoveTag. Together they form five distinct
        /// keys around tag removal.
        /// </summary>
        public const string Button_RemoveTag = nameof(Button_RemoveTag);
        public const string Button_RemoveTag_ToolTip = nameof(Button_RemoveTag_ToolTip);

        public const string Button_Search_Switch_ToolTip = nameof(Button_Search_Switch_ToolTip);

        public const string Button_SelectAllDocuments_ToolTip = nameof(Button_SelectAllDocuments_ToolTip);

        /// <summary>
        /// This run holds seven BatchClose_ keys, and BatchClose_Description_Cancel appears further
        /// down near the pagination keys, making eight in all. Options exist for Cancel, Save,
        /// Complete and Delete. Descriptions exist for Complete, Suspend and Cancel, so option and
        /// description names do not line up one to one.
        /// </summary>
        public const string BatchClose_Title = nameof(BatchClose_Title);
        public const string BatchClose_Option_Cancel = nameof(BatchClose_Option_Cancel);
        public const string BatchClose_Option_Save = nameof(BatchClose_Option_Save);
        public const string BatchClose_Option_Complete = nameof(BatchClose_Option_Complete);
        public const string BatchClose_Option_Delete = nameof(BatchClose_Option_Delete);
        public const string BatchClose_Description_Complete = nameof(BatchClose_Description_Complete);
        public const string BatchClose_Description_Suspend = nameof(BatchClose_Description_Suspend);

        /// <summary>
        /// The collapse and expand tooltips form a pair. The document list has its own
        /// Button_Documents_Collapse_ToolTip and Button_Documents_Expand_ToolTip with different
        /// values.
        /// </summary>
        public const string Button_Actions_Collapse_ToolTip = nameof(Button_Actions_Collapse_ToolTip);
        public const string Button_Actions_Expand_ToolTip = nameof(Button_Actions_Expand_ToolTip);

        /// <summary>
        /// The five BwListingChanges_ keys are separate from the BwListingChangesDetails_ run that
        /// follows. In every string the shared prefix is followed by the rest of the identifier.
        /// </summary>
        public const string BwListingChanges_Title = nameof(BwListingChanges_Title);
        public const string BwListingChanges_Option_Ignore = nameof(BwListingChanges_Option_Ignore);
        public const string BwListingChanges_Option_ApplyUnconfident = nameof(BwListingChanges_Option_ApplyUnconfident);
        public const string BwListingChanges_Option_ApplyAll = nameof(BwListingChanges_Option_ApplyAll);
        public const string BwListingChanges_Link_ViewDetails = nameof(BwListingChanges_Link_ViewDetails);
        /// <summary>
        /// The details family holds sixteen keys: a title, a search placeholder, clear, close and
        /// apply buttons, select-all and deselect-all, three tabs and six columns.
        /// Tab_RefusalGround and Column_RefusalGround yield different strings, and both differ from
        /// RefusalGround_Title and ZonesOnPage_Header_RefusalGround.
        /// </summary>
        public const string BwListingChangesDetails_Title = nameof(BwListingChangesDetails_Title);
        public const string BwListingChangesDetails_Search_Placeholder = nameof(BwListingChangesDetails_Search_Placeholder);
        public const string BwListingChangesDetails_Button_Clear = nameof(BwListingChangesDetails_Button_Clear);
        public const string BwListingChangesDetails_Button_Close = nameof(BwListingChangesDetails_Button_Close);
        public const string BwListingChangesDetails_SelectAll = nameof(BwListingChangesDetails_SelectAll);
        public const string BwListingChangesDetails_DeselectAll = nameof(BwListingChangesDetails_DeselectAll);
        public const string BwListingChangesDetails_Tab_PublicEverywhere = nameof(BwListingChangesDetails_Tab_PublicEverywhere);
        public const string BwListingChangesDetails_Tab_RedactEverywhere = nameof(BwListingChangesDetails_Tab_RedactEverywhere);
        public const string BwListingChangesDetails_Tab_RefusalGround = nameof(BwListingChangesDetails_Tab_RefusalGround);
        public const string BwListingChangesDetails_Column_Term = nameof(BwListingChangesDetails_Column_Term);
        public const string BwListingChangesDetails_Column_RefusalGround = nameof(BwListingChangesDetails_Column_RefusalGround);
        public const string BwListingChangesDetails_Column_Existing = nameof(BwListingChangesDetails_Column_Existing);
        public const string BwListingChangesDetails_Column_New = nameof(BwListingChangesDetails_Column_New);
        public const string BwListingChangesDetails_Column_Document = nameof(BwListingChangesDetails_Column_Document);
        public const string BwListingChangesDetails_Column_Page = nameof(BwListingChangesDetails_Column_Page);
        public const string BwListingChangesDetails_Button_Apply = nameof(BwListingChangesDetails_Button_Apply);

        /// <summary>
        /// Five BwListing_Option_ keys and one warning key share this prefix. The Dialog_BwListing_
        /// titles declared near the end of the class use a different prefix and are written as
        /// literals rather than nameof.
        /// </summary>
        public const string BwListing_Option_CurrentPage = nameof(BwListing_Option_CurrentPage);
        public const string BwListing_Option_CurrentDocument = nameof(BwListing_Option_CurrentDocument);
        public const string BwListing_Option_UnconfidentDocuments = nameof(BwListing_Option_UnconfidentDocuments);
        public const string BwListing_Option_AllDocuments = nameof(BwListing_Option_AllDocuments);
        public const string BwListing_Warning_RevalidationRequired = nameof(BwListing_Warning_RevalidationRequired);
        public const string BwListing_Option_LearnGlobal = nameof(BwListing_Option_LearnGlobal);

        /// <summary>
        /// The three Modal_ keys here and Modal_Confirm_Check near the end all start with "Modal_".
        /// Modal_Confirm_IAmSure and Modal_Confirm_Check are two distinct values.
        /// </summary>
        public const string Modal_Confirm_IAmSure = nameof(Modal_Confirm_IAmSure);

        public const string Modal_CheckBox_Instruction = nameof(Modal_CheckBox_Instruction);

        public const string Modal_ReturnToOverview = nameof(Modal_ReturnToOverview);

        /// <summary>
        /// "DocumentTypes_Title" (plural) and DocumentType_Label (singular, declared later) are
        /// separate keys.
        /// </summary>
        public const string DocumentTypes_Title = nameof(DocumentTypes_Title);

        /// <summary>
        /// The PageComment_ keys, Comments_Header and the Action_PageComment pair declared near the
        /// end are all distinct strings. None is derived from another.
        /// </summary>
        public const string PageComment_Title = nameof(PageComment_Title);
        public const string PageComment_Author = nameof(PageComment_Author);
        public const string PageComment_DateCreated = nameof(PageComment_DateCreated);
        public const string Comments_Header = nameof(Comments_Header);
        public const string Documents_ShowOverview_ToolTip = nameof(Documents_ShowOverview_ToolTip);
        /// <summary>
        /// The four batch download tooltips include the training pair.
        /// Button_Batch_DownloadPreview_ToolTip and Button_Document_DownloadPreview_ToolTip differ
        /// only in the Batch/Document segment, which their values preserve.
        /// </summary>
        public const string Button_Batch_DownloadPreview_ToolTip = nameof(Button_Batch_DownloadPreview_ToolTip);
        public const string Button_Batch_DownloadPreviewCsv_ToolTip = nameof(Button_Batch_DownloadPreviewCsv_ToolTip);
        public const string Button_Batch_Training_DownloadModel_ToolTip = nameof(Button_Batch_Training_DownloadModel_ToolTip);
        public const string Button_Batch_Training_DownloadFiles_ToolTip = nameof(Button_Batch_Training_DownloadFiles_ToolTip);
        /// <summary>
        /// Four box tooltips cover the combinations of Decrease/Increase with Height/Top. The
        /// values follow the pattern "Button_Box_" plus direction plus dimension plus "_ToolTip".
        /// </summary>
        public const string Button_Box_DecreaseHeight_ToolTip = nameof(Button_Box_DecreaseHeight_ToolTip);
        public const string Button_Box_DecreaseTop_ToolTip = nameof(Button_Box_DecreaseTop_ToolTip);
        public const string Button_Box_IncreaseHeight_ToolTip = nameof(Button_Box_IncreaseHeight_ToolTip);
        public const string Button_Box_IncreaseTop_ToolTip = nameof(Button_Box_IncreaseTop_ToolTip);
        /// <summary>
        /// Fifteen Button_Document_ tooltip keys follow. Button_Document_Next_ToolTip and
        /// Button_Document_Previous_ToolTip are distinct from the bare Document_Next and
        /// Document_Previous keys declared later.
        /// </summary>
        public const string Button_Document_Delete_ToolTip = nameof(Button_Document_Delete_ToolTip);
        public const string Button_Document_DownloadPDF_ToolTip = nameof(Button_Document_DownloadPDF_ToolTip);
        public const string Button_Document_GenerateHQImage_ToolTip = nameof(Button_Document_GenerateHQImage_ToolTip);
        public const string Button_Document_DownloadPreview_ToolTip = nameof(Button_Document_DownloadPreview_ToolTip);
        public const string Button_Document_ConfirmAll_ToolTip = nameof(Button_Document_ConfirmAll_ToolTip);
        public const string Button_Document_MoveUp_ToolTip = nameof(Button_Document_MoveUp_ToolTip);
        public const string Button_Document_MoveDown_ToolTip = nameof(Button_Document_MoveDown_ToolTip);
        public const string Button_Document_Next_ToolTip = nameof(Button_Document_Next_ToolTip);
        public const string Button_Document_Previous_ToolTip = nameof(Button_Document_Previous_ToolTip);
        public const string Button_Document_Rename_ToolTip = nameof(Button_Document_Rename_ToolTip);
        public const string Button_Document_Note_ToolTip = nameof(Button_Document_Note_ToolTip);
        public const string Button_Document_Properties_ToolTip = nameof(Button_Document_Properties_ToolTip);
        public const string Button_Document_Duplicate_ToolTip = nameof(Button_Document_Duplicate_ToolTip);
        public const string Button_Document_MergeToPrevious_ToolTip = nameof(Button_Document_MergeToPrevious_ToolTip);
        public const string Button_Document_Tags_ToolTip = nameof(Button_Document_Tags_ToolTip);
        /// <summary>
        /// Button_Documents_Next_Page_ToolTip and Button_Page_Next_ToolTip both contain Next and
        /// Page but in different orders and under different prefixes, so they are two separate
        /// keys.
        /// </summary>
        public const string Button_Documents_Collapse_ToolTip = nameof(Button_Documents_Collapse_ToolTip);
        public const string Button_Documents_Expand_ToolTip = nameof(Button_Documents_Expand_ToolTip);
        public const string Button_Documents_Previous_Page_ToolTip = nameof(Button_Documents_Previous_Page_ToolTip);
        public const string Button_Documents_Next_Page_ToolTip = nameof(Button_Documents_Next_Page_ToolTip);
        /// <summary>
        /// The dossier tooltips use the "Button_Dossier_" prefix, while Dossier_Title stands apart
        /// without the Button_ prefix.
        /// </summary>
        public const string Button_Dossier_CloseBatch_ToolTip = nameof(Button_Dossier_CloseBatch_ToolTip);
        public const string Button_Dossier_SaveBatch_ToolTip = nameof(Button_Dossier_SaveBatch_ToolTip);
        /// <summary>
        /// The two mode tooltips, Panning and Selection, form a pair that differs only in the
        /// middle word.
        /// </summary>
        public const string Button_Mode_Panning_ToolTip = nameof(Button_Mode_Panning_ToolTip);
        public const string Button_Mode_Selection_ToolTip = nameof(Button_Mode_Selection_ToolTip);
        /// <summary>
        /// The auto-load tooltip and the three Button_Show tooltips sit in one run. Their values
        /// are unrelated beyond the shared Button_ prefix and _ToolTip suffix.
        /// </summary>
        public const string Button_AutoLoadNextBatch_ToolTip = nameof(Button_AutoLoadNextBatch_ToolTip);
        public const string Button_ShowBatchFields_ToolTip = nameof(Button_ShowBatchFields_ToolTip);
        public const string Button_ShowDocumentFields_ToolTip = nameof(Button_ShowDocumentFields_ToolTip);
        public const string Button_ShowPageText_ToolTip = nameof(Button_ShowPageText_ToolTip);
        /// <summary>
        /// Fourteen Button_Page_ tooltip keys follow. They mix abbreviated and full words: MovePrev
        /// and MoveNext appear next to Previous and Next, and the values keep the spelling exactly,
        /// so "Button_Page_MovePrev_ToolTip" cannot be reached by writing Previous.
        /// </summary>
        public const string Button_Page_Confirm_ToolTip = nameof(Button_Page_Confirm_ToolTip);
        public const string Button_Page_Delete_ToolTip = nameof(Button_Page_Delete_ToolTip);
        public const string Button_Page_Delete_Undo_ToolTip = nameof(Button_Page_Delete_Undo_ToolTip);
        public const string Button_Page_First_ToolTip = nameof(Button_Page_First_ToolTip);
        public const string Button_Page_Last_ToolTip = nameof(Button_Page_Last_ToolTip);
        public const string Button_Page_Next_ToolTip = nameof(Button_Page_Next_ToolTip);
        public const string Button_Page_Previous_ToolTip = nameof(Button_Page_Previous_ToolTip);
        public const string Button_Page_Unconfirm_ToolTip = nameof(Button_Page_Unconfirm_ToolTip);
        public const string Button_Page_RotateRight_ToolTip = nameof(Button_Page_RotateRight_ToolTip);
        public const string Button_Page_RotateLeft_ToolTip = nameof(Button_Page_RotateLeft_ToolTip);
        public const string Button_Page_SplitAndKeep_ToolTip = nameof(Button_Page_SplitAndKeep_ToolTip);
        public const string Button_Page_SplitAndClear_ToolTip = nameof(Button_Page_SplitAndClear_ToolTip);
        public const string Button_Page_MovePrev_ToolTip = nameof(Button_Page_MovePrev_ToolTip);
        public const string Button_Page_MoveNext_ToolTip = nameof(Button_Page_MoveNext_ToolTip);
        /// <summary>
        /// The result navigation tooltips are distinct from the label keys Result_Next and
        /// Result_Previous declared among the search keys.
        /// </summary>
        public const string Button_Result_Next_ToolTip = nameof(Button_Result_Next_ToolTip);
        public const string Button_Result_Previous_ToolTip = nameof(Button_Result_Previous_ToolTip);
        public const string Button_HighContrast_ToolTip = nameof(Button_HighContrast_ToolTip);
        /// <summary>
        /// Six Button_Zone_ tooltips cover DescriptionValue, FieldName, NoHeader, Preview, Previous
        /// and Next.
        /// </summary>
        public const string Button_Zone_DescriptionValue_ToolTip = nameof(Button_Zone_DescriptionValue_ToolTip);
        public const string Button_Zone_FieldName_ToolTip = nameof(Button_Zone_FieldName_ToolTip);
        public const string Button_Zone_NoHeader_ToolTip = nameof(Button_Zone_NoHeader_ToolTip);
        public const string Button_Zone_Preview_ToolTip = nameof(Button_Zone_Preview_ToolTip);
        public const string Button_Zone_Previous_ToolTip = nameof(Button_Zone_Previous_ToolTip);
        public const string Button_Zone_Next_ToolTip = nameof(Button_Zone_Next_ToolTip);
        /// <summary>
        /// ClassificationFields_Title sits among the zoom tooltips, but its value is simply
        /// "ClassificationFields_Title" and its position has no effect.
        /// </summary>
        public const string ClassificationFields_Title = nameof(ClassificationFields_Title);
        /// <summary>
        /// The five zoom tooltips (Area, In, Out, Page, Width) share the "Button_Zoom_" prefix.
        /// Zoom_Title, declared later, does not share it.
        /// </summary>
        public const string Button_Zoom_Area_ToolTip = nameof(Button_Zoom_Area_ToolTip);
        public const string Button_Zoom_In_ToolTip = nameof(Button_Zoom_In_ToolTip);
        public const string Button_Zoom_Out_ToolTip = nameof(Button_Zoom_Out_ToolTip);
        public const string Button_Zoom_Page_ToolTip = nameof(Button_Zoom_Page_ToolTip);
        public const string Button_Zoom_Width_ToolTip = nameof(Button_Zoom_Width_ToolTip);
        /// <summary>
        /// Close and ClosePartial have no prefix, so their keys are the bare words "Close" and
        /// "ClosePartial".
        /// </summary>
        public const string Close = nameof(Close);
        public const string ClosePartial = nameof(ClosePartial);
        public const string Dossier_Title = nameof(Dossier_Title);
        public const string Message_Unconfident = nameof(Message_Unconfident);
        /// <summary>
        /// The document keys here use both singular Document_ and plural Documents_ prefixes.
        /// Document_CaptionPages here and Document_CaptionNumberType near the end share the
        /// "Document_Caption" start but are unrelated values.
        /// </summary>
        public const string Document_Next = nameof(Document_Next);
        public const string Document_Previous = nameof(Document_Previous);
        public const string Document_Title = nameof(Document_Title);
        public const string Documents_Title = nameof(Documents_Title);
        public const string Documents_PartA = nameof(Documents_PartA);
        public const string Documents_PartB = nameof(Documents_PartB);
        public const string Document_CaptionPages = nameof(Document_CaptionPages);
        /// <summary>
        /// FieldsLocation_Title, the three Fields_Header_ keys, FieldsCollection_Title and the
        /// later Fields_Title are all distinct. The headers for DescriptionValue, DisplayValue and
        /// Value differ only in their last segment.
        /// </summary>
        public const string FieldsLocation_Title = nameof(FieldsLocation_Title);
        public const string Fields_Header_DescriptionValue = nameof(Fields_Header_DescriptionValue);
        public const string Fields_Header_DisplayValue = nameof(Fields_Header_DisplayValue);
        public const string Fields_Header_Value = nameof(Fields_Header_Value);
        public const string FieldsCollection_Title = nameof(FieldsCollection_Title);
        /// <summary>
        /// FreeText forms a trio of plain, _Option and _ToolTip keys. Predefined, declared later,
        /// has only the plain and _ToolTip forms.
        /// </summary>
        public const string FreeText = nameof(FreeText);
        public const string FreeText_Option = nameof(FreeText_Option);
        public const string FreeText_ToolTip = nameof(FreeText_ToolTip);
        /// <summary>
        /// Eleven Grids_ column keys follow. Among the tag columns only Tag1 and Tag6 exist here,
        /// and Grids_Id, Grids_Note and Grids_Priority are separate from List_Id, List_Note and
        /// List_Priority.
        /// </summary>
        public const string Grids_Id = nameof(Grids_Id);
        public const string Grids_Tag1 = nameof(Grids_Tag1);
        public const string Grids_Tag6 = nameof(Grids_Tag6);
        public const string Grids_State = nameof(Grids_State);
        public const string Grids_Note = nameof(Grids_Note);
        public const string Grids_Account = nameof(Grids_Account);
        public const string Grids_Process = nameof(Grids_Process);
        public const string Grids_User = nameof(Grids_User);
        public const string Grids_Priority = nameof(Grids_Priority);
        public const string Grids_NumberOfDocs = nameof(Grids_NumberOfDocs);
        public const string Grids_Created = nameof(Grids_Created);
        /// <summary>
        /// Six Group_ keys exist: G0 through G4 and G9. Each value is simply the identifier, for
        /// example "Group_G9".
        /// </summary>
        public const string Group_G0 = nameof(Group_G0);
        public const string Group_G1 = nameof(Group_G1);
        public const string Group_G2 = nameof(Group_G2);
        public const string Group_G3 = nameof(Group_G3);
        public const string Group_G4 = nameof(Group_G4);
        public const string Group_G9 = nameof(Group_G9);
        /// <summary>
        /// The bulk selection tooltips sit beside Button_Batch_BulkDelete_ToolTip, whose prefix is
        /// Button_Batch_ rather than Button_Bulk.
        /// </summary>
        public const string Button_BulkClearSelection_ToolTip = nameof(Button_BulkClearSelection_ToolTip);
        public const string Button_BulkAddAllSelection_ToolTip = nameof(Button_BulkAddAllSelection_ToolTip);
        public const string Button_Batch_BulkDelete_ToolTip = nameof(Button_Batch_BulkDelete_ToolTip);
        /// <summary>
        /// Eight Bulk_ keys follow. Bulk_AllDocuments, Message_Bulk_AllDocuments,
        /// Action_Sub_AllDocuments, BwListing_Option_AllDocuments and Message_Part_AllDocuments all
        /// end in AllDocuments, yet they are five different strings.
        /// </summary>
        public const string Bulk_OperationCount = nameof(Bulk_OperationCount);
        public const string Bulk_SearchResult = nameof(Bulk_SearchResult);
        public const string Bulk_AllDocuments = nameof(Bulk_AllDocuments);
        public const string Bulk_Select = nameof(Bulk_Select);
        public const string Bulk_Deselect = nameof(Bulk_Deselect);
        public const string Bulk_Current = nameof(Bulk_Current);
        public const string Bulk_Complete = nameof(Bulk_Complete);
        public const string Bulk_Selection = nameof(Bulk_Selection);
        public const string Message_Bulk_AllDocuments = nameof(Message_Bulk_AllDocuments);
        public const string Message_Bulk_Selection = nameof(Message_Bulk_Selection);
        /// <summary>
        /// The blacklist messages come as Result, Confirm and Title. Message_Error_BlackList and
        /// Message_Undo_BlackList, declared later, are further separate keys.
        /// </summary>
        public const string Message_BlackList_Zones_Result = nameof(Message_BlackList_Zones_Result);
        public const string Message_BlackList_Zones_Confirm = nameof(Message_BlackList_Zones_Confirm);
        public const string Message_BlackList_Title = nameof(Message_BlackList_Title);
        /// <summary>
        /// Message_DeleteFields_Title and Message_DeleteValues_Confirm differ in their middle word
        /// (Fields versus Values). This class holds neither Message_DeleteFields_Confirm nor
        /// Message_DeleteValues_Title.
        /// </summary>
        public const string Message_ClearFields_Title = nameof(Message_ClearFields_Title);
        public const string Message_ClearFields_Confirm = nameof(Message_ClearFields_Confirm);
        public const string Message_CloseBatch_Confirm = nameof(Message_CloseBatch_Confirm);
        public const string Message_CloseBatch_Title = nameof(Message_CloseBatch_Title);
        public const string Message_ConfirmAllPages = nameof(Message_ConfirmAllPages);
        public const string Message_Confirm_Document_Title = nameof(Message_Confirm_Document_Title);
        public const string Message_DeleteFields_Title = nameof(Message_DeleteFields_Title);
        public const string Message_DeleteValues_Confirm = nameof(Message_DeleteValues_Confirm);
        /// <summary>
        /// Four Confirm_ title/message pairs follow, for splitting, page deletion, merging and
        /// large downloads. Confirm_PageDelete_ is distinct from Message_RemovePage_Title and
        /// Message_RemovePage_Confirm.
        /// </summary>
        public const string Confirm_SplitDocument_Title = nameof(Confirm_SplitDocument_Title);
        public const string Confirm_SplitDocument_Message = nameof(Confirm_SplitDocument_Message);
        public const string Confirm_PageDelete_Title = nameof(Confirm_PageDelete_Title);
        public const string Confirm_PageDelete_Message = nameof(Confirm_PageDelete_Message);
        public const string Confirm_MergeDocument_Title = nameof(Confirm_MergeDocument_Title);
        public const string Confirm_MergeDocument_Message = nameof(Confirm_MergeDocument_Message);
        public const string Confirm_LargeDownload_Title = nameof(Confirm_LargeDownload_Title);
        public const string Confirm_LargeDownload_Message = nameof(Confirm_LargeDownload_Message);
        public const string Message_Spinner_Download_CreateParts = nameof(Message_Spinner_Download_CreateParts);
        public const string Message_Spinner_Download_DownloadParts = nameof(Message_Spinner_Download_DownloadParts);
        /// <summary>
        /// A contiguous run of sixty-four Message_Error_ keys begins here. More Message_Error_ keys
        /// appear near the end of the class, some written as literals, so this run does not hold
        /// them all.
        /// </summary>
        public const string Message_Error_GeneratingPreview_NoZones = nameof(Message_Error_GeneratingPreview_NoZones);
        public const string Message_Error_GeneratingPreview = nameof(Message_Error_GeneratingPreview);
        public const string Message_Error_GeneratingPreview_Document = nameof(Message_Error_GeneratingPreview_Document);
        public const string Message_Error_GeneratingPreviewCsv = nameof(Message_Error_GeneratingPreviewCsv);
        public const string Message_Error_RemoveParentDocument = nameof(Message_Error_RemoveParentDocument);
        public const string Message_Error_RemoveLastDocument = nameof(Message_Error_RemoveLastDocument);
        public const string Message_Error_MergeDocument = nameof(Message_Error_MergeDocument);
        public const string Message_Error_PageDeletion = nameof(Message_Error_PageDeletion);
        public const string Message_Error_SplitDocument = nameof(Message_Error_SplitDocument);
        public const string Message_Error_DuplicateDocument = nameof(Message_Error_DuplicateDocument);
        public const string Message_Error_ReclassifyDocument = nameof(Message_Error_ReclassifyDocument);
        public const string Message_Error_NoPermission = nameof(Message_Error_NoPermission);
        /// <summary>
        /// Message_Error_BatchSaving and Message_Error_SavingBatch, declared later in this run, use
        /// the same words in reverse order and are two distinct keys.
        /// </summary>
        public const string Message_Error_BatchChangedExternally = nameof(Message_Error_BatchChangedExternally);
        public const string Message_Error_BatchClosing = nameof(Message_Error_BatchClosing);
        public const string Message_Error_BatchDeleting = nameof(Message_Error_BatchDeleting);
        public const string Message_Error_BatchOpenAlready = nameof(Message_Error_BatchOpenAlready);
        public const string Message_Error_BatchNotFound = nameof(Message_Error_BatchNotFound);
        public const string Message_Error_BatchOpening = nameof(Message_Error_BatchOpening);
        public const string Message_Error_BatchRejecting = nameof(Message_Error_BatchRejecting);
        public const string Message_Error_BatchSaving = nameof(Message_Error_BatchSaving);
        public const string Message_Error_BatchSuspending = nameof(Message_Error_BatchSuspending);
        public const string Message_Error_BatchAccess = nameof(Message_Error_BatchAccess);
        public const string Message_Error_BlackList = nameof(Message_Error_BlackList);
        public const string Message_Error_Confirmation = nameof(Message_Error_Confirmation);
        public const string Message_Error_DeleteField = nameof(Message_Error_DeleteField);
        public const string Message_Error_DialogLookup = nameof(Message_Error_DialogLookup);
        public const string Message_Error_DocumentValidationFailed = nameof(Message_Error_DocumentValidationFailed);
        public const string Message_Error_EmptyDocuments = nameof(Message_Error_EmptyDocuments);
        public const string Message_Error_Extrapolation = nameof(Message_Error_Extrapolation);
        public const string Message_Error_ExtrapolationIncompatibility = nameof(Message_Error_ExtrapolationIncompatibility);
        public const string Message_Error_FieldValidation = nameof(Message_Error_FieldValidation);
        /// <summary>
        /// Message_Error_Generic and Message_Error_GeneralError, declared later, are separate
        /// strings. Picking one never yields the other's text.
        /// </summary>
        public const string Message_Error_Generic = nameof(Message_Error_Generic);
        public const string Message_Error_HelpFileNotFound = nameof(Message_Error_HelpFileNotFound);
        public const string Message_Error_HQImageCreate = nameof(Message_Error_HQImageCreate);
        /// <summary>
        /// The three HQImage error keys (Create, OriginalDocumentNotPDF, Read) keep "HQ" and "PDF"
        /// in capitals, and their values match that casing exactly.
        /// </summary>
        public const string Message_Error_HQImageOriginalDocumentNotPDF = nameof(Message_Error_HQImageOriginalDocumentNotPDF);
        public const string Message_Error_HQImageRead = nameof(Message_Error_HQImageRead);
        public const string Message_Error_RemovingDocument = nameof(Message_Error_RemovingDocument);
        public const string Message_Error_RenamingDocument = nameof(Message_Error_RenamingDocument);
        public const string Message_Error_ShowDocumentNote = nameof(Message_Error_ShowDocumentNote);
        public const string Message_Error_ShowDocumentTags = nameof(Message_Error_ShowDocumentTags);
        public const string Message_Error_RemoveTag = nameof(Message_Error_RemoveTag);
        public const string Message_Error_Script = nameof(Message_Error_Script);
        public const string Message_Error_SearchContent = nameof(Message_Error_SearchContent);
        public const string Message_Error_TempExportField = nameof(Message_Error_TempExportField);
        public const string Message_Error_WhiteList = nameof(Message_Error_WhiteList);
        public const string Message_Error_WhiteListIncompatibility = nameof(Message_Error_WhiteListIncompatibility);
        public const string Message_Error_ZoneDeletion = nameof(Message_Error_ZoneDeletion);
        /// <summary>
        /// The download errors for the original mail, original document and PDF document, together
        /// with NoOriginalDocumentFile, are four independent keys.
        /// </summary>
        public const string Message_Error_DownloadOriginalMail = nameof(Message_Error_DownloadOriginalMail);
        public const string Message_Error_NoOriginalDocumentFile = nameof(Message_Error_NoOriginalDocumentFile);
        public const string Message_Error_DownloadOriginalDocument = nameof(Message_Error_DownloadOriginalDocument);
        public const string Message_Error_DownloadPDFDocument = nameof(Message_Error_DownloadPDFDocument);
        public const string Message_Error_MissingOriginalImportedObject = nameof(Message_Error_MissingOriginalImportedObject);
        public const string Message_Error_BatchFieldsLoad = nameof(Message_Error_BatchFieldsLoad);
        public const string Message_Error_DocumentFieldsLoad = nameof(Message_Error_DocumentFieldsLoad);
        public const string Message_Error_PageTextLoad = nameof(Message_Error_PageTextLoad);
        public const string Message_Error_OverlappingFields = nameof(Message_Error_OverlappingFields);
        public const string Message_Error_ZoneSelection = nameof(Message_Error_ZoneSelection);
        public const string Message_Error_View_Update = nameof(Message_Error_View_Update);
        public const string Message_Error_GeneralError = nameof(Message_Error_GeneralError);
        public const string Message_Error_MissingValidationPageError = nameof(Message_Error_MissingValidationPageError);
        public const string Message_Error_MoveToDocument = nameof(Message_Error_MoveToDocument);
        public const string Message_Error_SavingBatch = nameof(Message_Error_SavingBatch);
        /// <summary>
        /// Message_Error_DeleteLastDoc and Message_Error_RemoveLastDocument, from earlier in this
        /// run, are distinct values.
        /// </summary>
        public const string Message_Error_DeleteLastDoc = nameof(Message_Error_DeleteLastDoc);
        public const string Message_Error_NoDocumentsBulkSelected = nameof(Message_Error_NoDocumentsBulkSelected);
        /// <summary>
        /// Eight Message_Field keys follow this result key. Their prepositions differ, such as
        /// NotRemovedForExtraction versus NotRemovedFromTraining, and the values keep them, so keys
        /// must be referenced by exact name.
        /// </summary>
        public const string Message_Extrapolation_Result = nameof(Message_Extrapolation_Result);
        public const string Message_FieldNeverUsedForExtraction = nameof(Message_FieldNeverUsedForExtraction);
        public const string Message_FieldNotEnabledForTraining = nameof(Message_FieldNotEnabledForTraining);
        public const string Message_FieldNotLinkedNoTraining = nameof(Message_FieldNotLinkedNoTraining);
        public const string Message_FieldNotRemovedForExtraction = nameof(Message_FieldNotRemovedForExtraction);
        public const string Message_FieldNotRemovedFromTraining = nameof(Message_FieldNotRemovedFromTraining);
        public const string Message_FieldNotValid = nameof(Message_FieldNotValid);
        public const string Message_FieldNowEnabledForTraining = nameof(Message_FieldNowEnabledForTraining);
        public const string Message_FieldRemovedForTraining = nameof(Message_FieldRemovedForTraining);
        /// <summary>
        /// The four Message_Part_ keys parallel the Action_Sub_ scopes. InvalidDocuments here
        /// contrasts with AllInvalidDocuments there.
        /// </summary>
        public const string Message_Part_AllDocuments = nameof(Message_Part_AllDocuments);
        public const string Message_Part_CurrentDocument = nameof(Message_Part_CurrentDocument);
        public const string Message_Part_CurrentPage = nameof(Message_Part_CurrentPage);
        public const string Message_Part_InvalidDocuments = nameof(Message_Part_InvalidDocuments);
        /// <summary>
        /// The document removal keys come in singular and plural pairs (Document/Documents) for
        /// both Confirm and Title. The page and tag removal keys exist only in singular form.
        /// </summary>
        public const string Message_RemoveDocument_Confirm = nameof(Message_RemoveDocument_Confirm);
        public const string Message_RemoveDocuments_Confirm = nameof(Message_RemoveDocuments_Confirm);
        public const string Message_RemoveDocument_Title = nameof(Message_RemoveDocument_Title);
        public const string Message_RemoveDocuments_Title = nameof(Message_RemoveDocuments_Title);
        public const string Message_RemovePage_Confirm = nameof(Message_RemovePage_Confirm);
        public const string Message_RemovePage_Title = nameof(Message_RemovePage_Title);
        public const string Message_RemoveTag_Confirm = nameof(Message_RemoveTag_Confirm);
        public const string Message_RemoveTag_Title = nameof(Message_RemoveTag_Title);
        /// <summary>
        /// "Message_SavingBatch_Result" and "Message_SavingBatchWithDelete_Result" share a start
        /// but are separate keys.
        /// </summary>
        public const string Message_SavingBatch_Result = nameof(Message_SavingBatch_Result);
        public const string Message_SavingBatchWithDelete_Result = nameof(Message_SavingBatchWithDelete_Result);
        public const string Message_SearchContent_Result = nameof(Message_SearchContent_Result);
        /// <summary>
        /// A run of Message_Spinner_ keys begins here. Most are nameof-based, but two in this run
        /// are set with literals that differ from their identifiers.
        /// </summary>
        public const string Message_Spinner_Duplicating = nameof(Message_Spinner_Duplicating);
        public const string Message_Spinner_RemovingPage = nameof(Message_Spinner_RemovingPage);
        public const string Message_Spinner_MovingPagePrev = nameof(Message_Spinner_MovingPagePrev);
        public const string Message_Spinner_MovingPageNext = nameof(Message_Spinner_MovingPageNext);
        public const string Message_Spinner_SplittingDoc = nameof(Message_Spinner_SplittingDoc);
        public const string Message_Spinner_MergingDoc = nameof(Message_Spinner_MergingDoc);
        public const string Message_Spinner_Extrapolating = nameof(Message_Spinner_Extrapolating);
        public const string Message_Spinner_Extrapolating_Doc = nameof(Message_Spinner_Extrapolating_Doc);
        public const string Message_Spinner_Searching_Doc = nameof(Message_Spinner_Searching_Doc);
        public const string Message_Spinner_Process_DocumentLoaded = nameof(Message_Spinner_Process_DocumentLoaded);
        public const string Message_Spinner_Process_BatchLoaded = nameof(Message_Spinner_Process_BatchLoaded);
        public const string Message_Spinner_Process_DocumentValidated = nameof(Message_Spinner_Process_DocumentValidated);
        public const string Message_Spinner_Process_BatchClosed = nameof(Message_Spinner_Process_BatchClosed);
        /// <summary>
        /// The literal "Message_Spinner_ProcessingAction" has no underscore between Processing and
        /// Action, unlike the identifier Message_Spinner_Processing_Action. Renaming this constant
        /// leaves its value unchanged, and the key used is the literal text.
        /// </summary>
        public const string Message_Spinner_Processing_Action = "Message_Spinner_ProcessingAction";
        public const string Message_Spinner_GenerateHQImage = nameof(Message_Spinner_GenerateHQImage);
        public const string Message_Spinner_Process_ContentSearch = nameof(Message_Spinner_Process_ContentSearch);
        public const string Message_Spinner_PreviewCsv_Generating = nameof(Message_Spinner_PreviewCsv_Generating);
        public const string Message_Spinner_PreviewBatch_Generating = nameof(Message_Spinner_PreviewBatch_Generating);
        public const string Message_Spinner_PreviewDoc_Generating = nameof(Message_Spinner_PreviewDoc_Generating);
        public const string Message_Spinner_Training_Generating = nameof(Message_Spinner_Training_Generating);
        /// <summary>
        /// The value is the literal "Message_Spinner_Training_Downloading", without the "_Pdf"
        /// ending of the identifier. Its Csv and Json siblings use nameof and do keep their
        /// endings.
        /// </summary>
        public const string Message_Spinner_Training_Downloading_Pdf = "Message_Spinner_Training_Downloading";
        public const string Message_Spinner_Training_Downloading_Csv = nameof(Message_Spinner_Training_Downloading_Csv);
        public const string Message_Spinner_Training_Downloading_Json = nameof(Message_Spinner_Training_Downloading_Json);
        /// <summary>
        /// The three Zip spinner keys (Save, Download, Cleanup) differ only in their last word.
        /// </summary>
        public const string Message_Spinner_Zip_Save = nameof(Message_Spinner_Zip_Save);
        public const string Message_Spinner_Zip_Download = nameof(Message_Spinner_Zip_Download);
        public const string Message_Spinner_Zip_Cleanup = nameof(Message_Spinner_Zip_Cleanup);
        public const string Message_Spinner_RotatingPage = nameof(Message_Spinner_RotatingPage);
        public const string Message_SelectTags = nameof(Message_SelectTags);
        public const string Message_Table_Lookup_Title = nameof(Message_Table_Lookup_Title);
        public const string Message_TableCannotBeEmpty = nameof(Message_TableCannotBeEmpty);
        /// <summary>
        /// Seven Message_Undo_ keys follow. Message_Undo_Confirm and Message_Confirm_Undo use the
        /// same words in different order and are distinct values.
        /// </summary>
        public const string Message_Undo_Add = nameof(Message_Undo_Add);
        public const string Message_Undo_Assign = nameof(Message_Undo_Assign);
        public const string Message_Undo_BlackList = nameof(Message_Undo_BlackList);
        public const string Message_Undo_Confirm = nameof(Message_Undo_Confirm);
        public const string Message_Undo_DescriptionValue = nameof(Message_Undo_DescriptionValue);
        public const string Message_Undo_Remove = nameof(Message_Undo_Remove);
        public const string Message_Undo_Title = nameof(Message_Undo_Title);
        public const string Message_Confirm_Undo = nameof(Message_Confirm_Undo);
        public const string Message_WhiteList_Result = nameof(Message_WhiteList_Result);
        public const string Message_Zones_Confirmed = nameof(Message_Zones_Confirmed);
        public const string Message_Zones_Deleted = nameof(Message_Zones_Deleted);
        /// <summary>
        /// The Move_ navigation keys come as plain and _Search variants for Next and Previous, four
        /// values in all.
        /// </summary>
        public const string Move_Next = nameof(Move_Next);
        public const string Move_Previous = nameof(Move_Previous);
        public const string Move_Next_Search = nameof(Move_Next_Search);
        public const string Move_Previous_Search = nameof(Move_Previous_Search);
        public const string NewDocumentName = nameof(NewDocumentName);
        public const string Notes = nameof(Notes);
        public const string Options_Title = nameof(Options_Title);
        public const string Predefined = nameof(Predefined);
        public const string Predefined_ToolTip = nameof(Predefined_ToolTip);
        public const string RefusalGround_Title = nameof(RefusalGround_Title);
        /// <summary>
        /// Reject, MoveToError, MoveToProcessed and Delete carry no prefix, so their keys are the
        /// bare identifiers.
        /// </summary>
        public const string Reject = nameof(Reject);
        public const string MoveToError = nameof(MoveToError);
        public const string MoveToProcessed = nameof(MoveToProcessed);
        public const string Delete = nameof(Delete);
        public const string RenameDocument_Title = nameof(RenameDocument_Title);
        public const string DocumentNote_Title = nameof(DocumentNote_Title);
        public const string DocumentProperties_Title = nameof(DocumentProperties_Title);
        public const string DocumentType_Label = nameof(DocumentType_Label);
        /// <summary>
        /// Tags, DocumentTags_Title, Button_Document_Tags_ToolTip and Message_SelectTags all
        /// mention tags but are four separate keys.
        /// </summary>
        public const string Tags = nameof(Tags);
        public const string DocumentTags_Title = nameof(DocumentTags_Title);
        public const string Fields_Title = nameof(Fields_Title);
        public const string Result_Next = nameof(Result_Next);
        public const string Result_Previous = nameof(Result_Previous);
        /// <summary>
        /// The three search header keys (Document, Found, Page) share the "Search_Header_" prefix.
        /// </summary>
        public const string Search_Header_Document = nameof(Search_Header_Document);
        public const string Search_Header_Found = nameof(Search_Header_Found);
        public const string Search_Header_Page = nameof(Search_Header_Page);
        public const string Search_TextPlaceholder = nameof(Search_TextPlaceholder);
        /// <summary>
        /// Search_Placeholder takes nameof(Search_TextPlaceholder), so its value is
        /// "Search_TextPlaceholder", the same string as the line above. Because two constants hold
        /// one value, they cannot both be case labels in the same switch.
        /// </summary>
        public const string Search_Placeholder = nameof(Search_TextPlaceholder);
        public const string Search_TagPlaceholder = nameof(Search_TagPlaceholder);
        /// <summary>
        /// "SearchDocuments_Title" and Search_Documents_Placeholder, declared near the end, differ
        /// in the underscore after Search.
        /// </summary>
        public const string SearchDocuments_Title = nameof(SearchDocuments_Title);
        public const string Start_Search_ToolTip = nameof(Start_Search_ToolTip);
        public const string Settings_Edit_Title = nameof(Settings_Edit_Title);
        public const string Settings_Show_ToolTip = nameof(Settings_Show_ToolTip);
        /// <summary>
        /// SuspendAndSave and SuspendNoSave are bare keys, separate from
        /// BatchClose_Description_Suspend.
        /// </summary>
        public const string SuspendAndSave = nameof(SuspendAndSave);
        public const string SuspendNoSave = nameof(SuspendNoSave);
        /// <summary>
        /// Six TrainingIndicator_ tooltip keys follow. Their wording differs from the Message_Field
        /// training messages above, and no key is shared between the two groups.
        /// </summary>
        public const string TrainingIndicator_FieldCanBeTrained_ToolTip = nameof(TrainingIndicator_FieldCanBeTrained_ToolTip);
        public const string TrainingIndicator_FieldHasNoLinkedZone_ToolTip = nameof(TrainingIndicator_FieldHasNoLinkedZone_ToolTip);
        public const string TrainingIndicator_FieldWasTrained_ToolTip = nameof(TrainingIndicator_FieldWasTrained_ToolTip);
        public const string TrainingIndicator_FieldWillBeRemoved_ToolTip = nameof(TrainingIndicator_FieldWillBeRemoved_ToolTip);
        public const string TrainingIndicator_FieldWillBeTrained_ToolTip = nameof(TrainingIndicator_FieldWillBeTrained_ToolTip);
        public const string TrainingIndicator_FieldWillNeverBeExtracted_ToolTip = nameof(TrainingIndicator_FieldWillNeverBeExtracted_ToolTip);
        /// <summary>
        /// Zone_Title, Zoom_Title and the three ZonesOnPage_ keys begin with similar letters but
        /// have unrelated values.
        /// </summary>
        public const string Zone_Title = nameof(Zone_Title);
        public const string Zoom_Title = nameof(Zoom_Title);
        public const string ZonesOnPage_Title = nameof(ZonesOnPage_Title);
        public const string ZonesOnPage_Header_Text = nameof(ZonesOnPage_Header_Text);
        public const string ZonesOnPage_Header_RefusalGround = nameof(ZonesOnPage_Header_RefusalGround);
        /// <summary>
        /// The two Dialog_BatchError_ keys and the three Confirm_BatchCloseFailed_ keys are
        /// separate from the BatchClose_ family, which uses a different prefix.
        /// </summary>
        public const string Dialog_BatchError_Title = nameof(Dialog_BatchError_Title);
        public const string Dialog_BatchError_Return = nameof(Dialog_BatchError_Return);
        public const string Confirm_BatchCloseFailed_Title = nameof(Confirm_BatchCloseFailed_Title);
        public const string Confirm_BatchCloseFailed_Empty = nameof(Confirm_BatchCloseFailed_Empty);
        public const string Confirm_BatchCloseFailed_Invalid = nameof(Confirm_BatchCloseFailed_Invalid);
        /// <summary>
        /// Seven List_ keys follow, with Account and Workflow placed among them without the prefix.
        /// Their values are "Account" and "Workflow", distinct from Grids_Account.
        /// </summary>
        public const string List_ActivityName = nameof(List_ActivityName);
        public const string List_Id = nameof(List_Id);
        public const string List_Note = nameof(List_Note);
        public const string Account = nameof(Account);
        public const string Workflow = nameof(Workflow);
        public const string List_ObjectType = nameof(List_ObjectType);
        public const string List_ActivityState = nameof(List_ActivityState);
        public const string List_TypeString = nameof(List_TypeString);
        public const string List_Priority = nameof(List_Priority);

        /// <summary>
        /// Metadata_Title stands alone, with no other Metadata_ key in this class.
        /// </summary>
        public const string Metadata_Title = nameof(Metadata_Title);

        public const string Search_Documents_Placeholder = nameof(Search_Documents_Placeholder);

        /// <summary>
        /// This comment pair follows the usual label/tooltip rule and is distinct from
        /// Action_Comment and the PageComment_ keys.
        /// </summary>
        public const string Action_PageComment = nameof(Action_PageComment);
        public const string Action_PageComment_ToolTip = nameof(Action_PageComment_ToolTip);

        /// <summary>
        /// These spinner and error keys use nameof, unlike the literal-based block that follows.
        /// </summary>
        public const string Message_Spinner_LoadingBatch = nameof(Message_Spinner_LoadingBatch);
        public const string Message_Error_DossierManagerMultipleDocuments = nameof(Message_Error_DossierManagerMultipleDocuments);
        public const string Message_Error_DocumentsOpenFailed = nameof(Message_Error_DocumentsOpenFailed);
        public const string Message_Spinner_LoadingDocuments = nameof(Message_Spinner_LoadingDocuments);
        public const string Message_Error_UnauthorizedAccess = nameof(Message_Error_UnauthorizedAccess);

        /// <summary>
        /// Thirteen literal-valued keys follow, each spelled the same as its identifier. Unlike
        /// nameof entries, renaming any of them leaves its value unchanged. "Blacklist" and
        /// "Whitelist" here are written with lowercase l, which differs from "BlackList" elsewhere
        /// in a case-sensitive comparison.
        /// </summary>
        public const string Dialog_BwListing_BlacklistTitle = "Dialog_BwListing_BlacklistTitle";
        public const string Dialog_BwListing_WhitelistTitle = "Dialog_BwListing_WhitelistTitle";
        public const string Dialog_Documents_Complete_Title = "Dialog_Documents_Complete_Title";
        public const string Dialog_Documents_Complete_Message = "Dialog_Documents_Complete_Message";
        public const string Message_ScriptError_Title = "Message_ScriptError_Title";
        public const string Message_ScriptError_ContinueRejectBatch = "Message_ScriptError_ContinueRejectBatch";
        public const string Message_Spinner_SavingBatch = "Message_Spinner_SavingBatch";
        public const string Message_Spinner_ClosingBatch = "Message_Spinner_ClosingBatch";
        public const string Message_Spinner_SuspendDocument_Progress = "Message_Spinner_SuspendDocument_Progress";
        public const string Message_Spinner_CloseDocument_Progress = "Message_Spinner_CloseDocument_Progress";
        public const string Message_Spinner_CompleteDocument_Progress = "Message_Spinner_CompleteDocument_Progress";
        public const string Message_Error_UpdateExtInfoUsers = "Message_Error_UpdateExtInfoUsers";
        public const string Message_Error_LogEndProcessStep = "Message_Error_LogEndProcessStep";
        /// <summary>
        /// The remaining keys return to nameof, so their values again follow their identifiers.
        /// </summary>
        public const string Message_Error_TrainingDataDownload = nameof(Message_Error_TrainingDataDownload);
        public const string Document_CaptionNumberType = nameof(Document_CaptionNumberType);
        public const string Message_Error_ScriptingAssemblyNotLoaded = nameof(Message_Error_ScriptingAssemblyNotLoaded);
        /// <summary>
        /// Modal_Confirm_Check belongs with the Modal_ keys declared earlier but holds its own
        /// value.
        /// </summary>
        public const string Modal_Confirm_Check = nameof(Modal_Confirm_Check);
        /// <summary>
        /// This is the eighth BatchClose_ key, completing the description set for Complete, Suspend
        /// and Cancel.
        /// </summary>
        public const string BatchClose_Description_Cancel = nameof(BatchClose_Description_Cancel);
        /// <summary>
        /// The three Pagination_ keys (Page, PerPage, Results) share one prefix.
        /// </summary>
        public const string Pagination_Page = nameof(Pagination_Page);
        public const string Pagination_PerPage = nameof(Pagination_PerPage);
        public const string Pagination_Results = nameof(Pagination_Results);
        /// <summary>
        /// The literal matches the identifier exactly, but renaming the constant leaves the string
        /// unchanged.
        /// </summary>
        public const string DocumentRemoval_DetachChildren = "DocumentRemoval_DetachChildren";
    }
}
