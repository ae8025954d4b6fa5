/*
 * Holds public string constants for the monitor pages, each grouped by role: activity actions,
 * buttons, status labels, list columns, titles, service selection, and confirmation, success and
 * error messages. Each value is spelled exactly like its own identifier, so code can name a key
 * through the constant instead of a literal, and a misspelled name fails at compile time rather
 * than at run time. The type keeps no state and has no methods or call order; it only supplies
 * names.
 */
namespace Brateria.Enterprise.Portal.Resources.Pages {
    /// <summary>
    /// The class has only const members, so nothing is ever read from an instance. Each const is
    /// inlined into the assemblies that use it at compile time, so changing a value only reaches
    /// those assemblies once they are rebuilt.
    /// </summary>
    public class MonitorStrings {
        /// <summary>
        /// Values in the Activity_ group match the action names character for character, including
        /// case, so any rename must change the identifier and the literal together to keep the two
        /// equal.
        /// </summary>
        public const string Activity_Reprocess = "Activity_Reprocess";
        public const string Activity_Remove = "Activity_Remove";
        public const string Activity_RemoveAndMove = "Activity_RemoveAndMove";
        public const string Activity_ChangeState = "Activity_ChangeState";
        /// <summary>
        /// The ChangeState_ entries extend Activity_ChangeState by an underscore and a target
        /// state, mirroring the Activity_Status_ labels below except that Processing and Error have
        /// no ChangeState counterpart.
        /// </summary>
        public const string Activity_ChangeState_Ready = "Activity_ChangeState_Ready";
        public const string Activity_ChangeState_Reserved = "Activity_ChangeState_Reserved";
        public const string Activity_ChangeState_Suspended = "Activity_ChangeState_Suspended";
        public const string Activity_ChangeState_Completed = "Activity_ChangeState_Completed";
        public const string Activity_Rollback = "Activity_Rollback";
        public const string Activity_ChangePriority = "Activity_ChangePriority";
        public const string Activity_ShowLog = "Activity_ShowLog";
        public const string Activity_ForceDeletion = "Activity_ForceDeletion";
        public const string Activity_Refresh = "Activity_Refresh";
        public const string Activity_ShowHistory = "Activity_ShowHistory";

        /// <summary>
        /// Button keys share the Button_ prefix, which keeps them apart from the activity keys even
        /// where the word is the same, as with Activity_Refresh and Button_Refresh.
        /// </summary>
        public const string Button_Cancel = "Button_Cancel";
        public const string Button_Close = "Button_Close";
        public const string Button_Refresh = "Button_Refresh";
        public const string Button_ResetColumns = "Button_ResetColumns";

        /// <summary>
        /// Six status keys; a new status needs its own constant here, since nothing builds these
        /// names from parts.
        /// </summary>
        public const string Activity_Status_Ready = "Activity_Status_Ready";
        public const string Activity_Status_Suspended = "Activity_Status_Suspended";
        public const string Activity_Status_Completed = "Activity_Status_Completed";
        public const string Activity_Status_Processing = "Activity_Status_Processing";
        public const string Activity_Status_Reserved = "Activity_Status_Reserved";
        public const string Activity_Status_Error = "Activity_Status_Error";

        /// <summary>
        /// Column keys use the List_ prefix; the spellings such as NbrDocs are kept exactly,
        /// because the value must equal the identifier.
        /// </summary>
        public const string List_Activity = "List_Activity";
        public const string List_ActivityState = "List_ActivityState";
        public const string List_Note = "List_Note";
        public const string List_Account = "List_Account";
        public const string List_Flow = "List_Flow";
        public const string List_AccessLabels = "List_AccessLabels";
        public const string List_User = "List_User";
        public const string List_Priority = "List_Priority";
        public const string List_NbrDocs = "List_NbrDocs";
        public const string List_Id = "List_Id";
        public const string List_Start = "List_Start";
        public const string List_End = "List_End";
        public const string List_State = "List_State";
        public const string List_ImportObjectType = "List_ImportObjectType";
        public const string List_CreationDate = "List_CreationDate";

        /// <summary>
        /// Title keys end in _Title, the same suffix used by the Confirm_ pairs further down.
        /// </summary>
        public const string Monitor_Title = "Monitor_Title";
        public const string Logging_Title = "Logging_Title";
        public const string ProcessHistory_Title = "ProcessHistory_Title";

        public const string ServiceLogs_Title = "ServiceLogs_Title";

        /// <summary>
        /// AutoScroll, Services and Search carry no prefix, so they sit in the same flat set of
        /// names as every prefixed key and must not repeat any of them.
        /// </summary>
        public const string AutoScroll = "AutoScroll";

        public const string Services = "Services";
        public const string SelectService_Placeholder = "SelectService_Placeholder";

        /// <summary>
        /// Error keys follow Message_Error_ plus a subject. Some subjects come in pairs that differ
        /// only in case or suffix, such as Batch_Outdated here and BatchOutofSync below, and each
        /// is a separate key.
        /// </summary>
        public const string Message_Error_MonitorLog_Initializing = "Message_Error_MonitorLog_Initializing";
        public const string Message_Error_No_Service_Selected = "Message_Error_No_Service_Selected";
        public const string Message_Error_Batch_Outdated = "Message_Error_Batch_Outdated";
        public const string Message_Error_ProcessSteps_Load = "Message_Error_ProcessSteps_Load";
        public const string Message_Error_DownloadLog = "Message_Error_DownloadLog";
        public const string Message_Error_ShowHistory = "Message_Error_ShowHistory";

        /// <summary>
        /// Keys with a lowercase _batch suffix are separate entries from the same subjects without
        /// it at 74 onward, for example Message_Error_Reprocess_batch versus
        /// Message_Error_Reprocess. Removing the suffix would make the value collide with the other
        /// constant.
        /// </summary>
        public const string Message_Error_Reprocess_batch = "Message_Error_Reprocess_batch";
        public const string Message_Error_ForceDeletion_batch = "Message_Error_ForceDeletion_batch";
        public const string Message_Error_MoveToFolder_batch = "Message_Error_MoveToFolder_batch";
        public const string Message_Error_Delete_batch = "Message_Error_Delete_batch";
        public const string Message_Error_ChangeState_batch = "Message_Error_ChangeState_batch";
        public const string Message_Error_ChangeActivity_batch = "Message_Error_ChangeActivity_batch";
        public const string Message_Error_ChangePriority_batch = "Message_Error_ChangePriority_batch";
        /// <summary>
        /// Despite sitting among the batch error keys, this one has no Error segment and is a
        /// distinct key from Message_Error_MoveToFolder_batch.
        /// </summary>
        public const string Message_MoveToFolder_batch = "Message_MoveToFolder_batch";

        /// <summary>
        /// Single-item error keys; ForceDelete here differs from ForceDeletion used in the batch
        /// and confirm keys, and both spellings stay as written.
        /// </summary>
        public const string Message_Error_Reprocess = "Message_Error_Reprocess";
        public const string Message_Error_MoveToFolder = "Message_Error_MoveToFolder";
        public const string Message_Error_ForceDelete = "Message_Error_ForceDelete";
        public const string Message_Error_Delete = "Message_Error_Delete";
        public const string Message_Error_BatchLocked = "Message_Error_BatchLocked";
        public const string Message_Error_BatchOutofSync = "Message_Error_BatchOutofSync";
        public const string Message_Error_BatchCorrupt = "Message_Error_BatchCorrupt";
        public const string Message_Error_Remove_BatchProcessing = "Message_Error_Remove_BatchProcessing";
        public const string Message_Error_BatchNotExist = "Message_Error_BatchNotExist";
        
        /// <summary>
        /// Confirm keys come in Title and Message pairs per action, so adding an action means
        /// adding both halves.
        /// </summary>
        public const string Message_Reprocessing = "Message_Reprocessing";
        public const string Message_Reprocessing_Pending = "Message_Reprocessing_Pending";
        public const string Confirm_Reprocess_Title = "Confirm_Reprocess_Title";
        public const string Confirm_Reprocess_Message = "Confirm_Reprocess_Message";
        public const string Confirm_ForceDeletion_Title = "Confirm_ForceDeletion_Title";
        public const string Confirm_ForceDeletion_Message = "Confirm_ForceDeletion_Message";
        public const string Confirm_MoveToFolder_Title = "Confirm_MoveToFolder_Title";
        public const string Confirm_MoveToFolder_Message = "Confirm_MoveToFolder_Message";
        public const string Confirm_Delete_Title = "Confirm_Delete_Title";
        public const string Confirm_Delete_Message = "Confirm_Delete_Message";
        public const string Message_Deletion_Pending = "Message_Deletion_Pending";
        public const string Confirm_ChangeState_Title = "Confirm_ChangeState_Title";
        public const string Confirm_ChangeState_Message = "Confirm_ChangeState_Message";
        public const string Confirm_ChangeActivity_Title = "Confirm_ChangeActivity_Title";
        public const string Confirm_ChangeActivity_Message = "Confirm_ChangeActivity_Message";

        /// <summary>
        /// Success keys mirror several batch error subjects, for example MoveToFolder, ChangeState
        /// and ChangePriority, but use Delete and ForceDelete rather than the batch spellings.
        /// </summary>
        public const string Message_Success_MoveToFolder = "Message_Success_MoveToFolder";
        public const string Message_Success_ChangeState = "Message_Success_ChangeState";
        public const string Message_Success_ChangeActivity = "Message_Success_ChangeActivity";
        public const string Message_Success_ChangePriority = "Message_Success_ChangePriority";
        public const string Message_Success_ForceDelete = "Message_Success_ForceDelete";
        public const string Message_Success_Delete = "Message_Success_Delete";

        public const string Search = "Search";

        /// <summary>
        /// These status and priority message keys use tense forms such as Updated and Success and
        /// are distinct from the Message_Success_ keys above.
        /// </summary>
        public const string Message_Priority_Updated = "Message_Priority_Updated";
        public const string Message_Error_Priority_Update = "Message_Error_Priority_Update";
        public const string Message_Process_Removal_Success = "Message_Process_Removal_Success";
        public const string Message_Error_Process_Removal = "Message_Error_Process_Removal";
		/// <summary>
		/// This line and the next are indented with tabs, unlike the spaces used elsewhere in the
		/// class, which has no effect on the values.
		/// </summary>
		public const string Message_Error_File_Deletion = "Message_Error_File_Deletion";
		public const string Message_Status_Updated = "Message_Status_Updated";
        public const string Message_Error_Status_Update = "Message_Error_Status_Update";
        /// <summary>
        /// The three From_To keys share one naming pattern for State, Activity and Priority. Their
        /// values are still ordinary literals identical to their names.
        /// </summary>
        public const string Message_Changed_State_From_To = "Message_Changed_State_From_To";
        public const string Message_Changed_Activity_From_To = "Message_Changed_Activity_From_To";
        public const string Message_Changed_Priority_From_To = "Message_Changed_Priority_From_To";

        /// <summary>
        /// Last key, unprefixed like Search; it follows the same rule that the value equals the
        /// identifier.
        /// </summary>
        public const string ApplyToAllMatching = "ApplyToAllMatching";
    }
}
