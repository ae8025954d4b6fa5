/*
 * Gathers the admin pages' text keys as string constants, grouped loosely by area: field and
 * column labels, page titles, weekday names, buttons, status, spinner and error messages,
 * placeholders, service controls, CSV header and value keys, and model metric labels. Nearly every
 * value repeats its constant's name, so the string reads as a key rather than as finished wording.
 * Being const, each value is copied into any compiled code that uses it, so changing a value means
 * rebuilding those callers. Declaration order carries no meaning here, unlike enum members, so new
 * keys can go anywhere.
 */
namespace Brateria.Enterprise.Portal.Resources.Pages
{
    /// <summary>
    /// Static and holding only constants, the class cannot be instantiated; callers reference
    /// members directly, for example AdminStrings.Button_Save.
    /// </summary>
    public static class AdminStrings
    {
        /// <summary>
        /// Label keys begin here; because each value equals its member name, searching for either
        /// the constant or the string finds the same entry.
        /// </summary>
        public const string Actions = "Actions";
        public const string UserName = "UserName";
        public const string Password = "Password";
        public const string UserRoles = "UserRoles";
        public const string Locked = "Locked";
        public const string GlobalAdmin = "GlobalAdmin";
        public const string Path = "Path";
        public const string Executing_Services = "Executing_Services";
        public const string Active = "Active";
        public const string Visible = "Visible";
        public const string Workflows = "Workflows";
        public const string Profiles = "Profiles";
        public const string Validation_Actions = "Validation_Actions";
        public const string Display_Name = "Display_Name";
        public const string Email = "Email";
        public const string Tenant = "Tenant";
        /// <summary>
        /// TenantId is a separate key from CSV_Header_TenantId further down, so the on-screen label
        /// and the CSV header can be worded apart without one edit touching the other.
        /// </summary>
        public const string TenantId = "TenantId";
        public const string FirstName = "FirstName";
        public const string LastName = "LastName";
        public const string LoadedState = "LoadedState";
        /// <summary>
        /// The _Title keys are distinct from the plain plural keys further down, such as
        /// Departments and Users, so a page heading and a shorter label for the same entity hold
        /// independent wording.
        /// </summary>
        public const string Departments_Title = "Departments_Title";
        public const string Groups_Title = "Groups_Title";
        public const string Projects_Title = "Projects_Title";
        public const string Users_Title = "Users_Title";
        /// <summary>
        /// A name key and its own description key, declared as a pair; neither value is built from
        /// the other, so each must be edited on its own.
        /// </summary>
        public const string Balance_Dossiers = "Balance_Dossiers";
        public const string Balance_Dossiers_Description = "Balance_Dossiers_Description";
        public const string Services_Title = "Services_Title";
        public const string Roles_Title = "Roles_Title";
        public const string ImportGroups_Title = "ImportGroups_Title";
        public const string ImportUsers_Title = "ImportUsers_Title";
        public const string Tenants_Title = "Tenants_Title";
        public const string Workflows_Title = "Workflows_Title";
        public const string Accounts_Title = "Accounts_Title";
        public const string ExternalSystems_Title = "ExternalSystems_Title";
        public const string Settings_Title = "Settings_Title";
        public const string Models_Title = "Models_Title";
        public const string Polling_Interval = "Polling_Interval";
        /// <summary>
        /// From, To and Days are generic single-word keys; every screen that references them shares
        /// one entry, so changing their wording changes it everywhere they are used.
        /// </summary>
        public const string From = "From";
        public const string To = "To";
        public const string Days = "Days";
        /// <summary>
        /// Seven weekday keys, Monday first; as constants their order has no effect, so nothing may
        /// rely on a day's position in this list.
        /// </summary>
        public const string Monday = "Monday";
        public const string Tuesday = "Tuesday";
        public const string Wednesday = "Wednesday";
        public const string Thursday = "Thursday";
        public const string Friday = "Friday";
        public const string Saturday = "Saturday";
        public const string Sunday = "Sunday";
        /// <summary>
        /// Button keys follow the pattern Button_&lt;Entity&gt;_&lt;Action&gt;, for example
        /// Button_Role_Save or Button_Group_Delete, and the full text including underscores is the
        /// key.
        /// </summary>
        public const string Button_Tenant_Add = "Button_Tenant_Add";
        public const string Button_Department_Add = "Button_Department_Add";
        public const string Button_Role_Add = "Button_Role_Add";
        public const string Button_Role_Modify = "Button_Role_Modify";
        public const string Button_Role_Save = "Button_Role_Save";
        public const string Button_Role_Discard = "Button_Role_Discard";
        public const string Button_Role_Delete = "Button_Role_Delete";
        public const string Button_User_Add = "Button_User_Add";
        /// <summary>
        /// Keys here use the plural Users while neighbouring keys use the singular User, so a
        /// search for Button_User_ does not find these three.
        /// </summary>
        public const string Button_Users_Import = "Button_Users_Import";
        public const string Button_Users_ShowInactive = "Button_Users_ShowInactive";
        public const string Button_Users_Export = "Button_Users_Export";
        public const string Button_User_Delete = "Button_User_Delete";
        public const string Button_User_Modify = "Button_User_Modify";
        public const string Button_User_Save = "Button_User_Save";
        public const string Button_User_Discard = "Button_User_Discard";
        public const string Button_Department_Modify = "Button_Department_Modify";
        public const string Button_Department_Save = "Button_Department_Save";
        public const string Button_Department_Discard = "Button_Department_Discard";
        public const string Button_Department_Delete = "Button_Department_Delete";
        public const string Button_Project_Modify = "Button_Project_Modify";
        public const string Button_Project_Discard = "Button_Project_Discard";
        public const string Button_Project_Save = "Button_Project_Save";
        public const string Button_Group_Import = "Button_Group_Import";
        public const string Button_Group_Add = "Button_Group_Add";
        public const string Button_Group_Modify = "Button_Group_Modify";
        public const string Button_Group_Discard = "Button_Group_Discard";
        public const string Button_Group_Save = "Button_Group_Save";
        public const string Button_Group_Delete = "Button_Group_Delete";
        public const string Button_Service_Modify = "Button_Service_Modify";
        public const string Button_Service_Save = "Button_Service_Save";
        public const string Button_Service_Discard = "Button_Service_Discard";
        public const string Button_Projects_Reload = "Button_Projects_Reload";
        public const string Button_ExternalSystem_Add = "Button_ExternalSystem_Add";
        public const string Button_ExternalSystem_Modify = "Button_ExternalSystem_Modify";
        public const string Button_ExternalSystem_Save = "Button_ExternalSystem_Save";
        public const string Button_ExternalSystem_Discard = "Button_ExternalSystem_Discard";
        public const string Button_ExternalSystem_Delete = "Button_ExternalSystem_Delete";
        /// <summary>
        /// Generic button keys without an entity part; DashboardStrings declares its own
        /// Button_Cancel and Button_Save with the same values, so both classes point at identical
        /// key strings.
        /// </summary>
        public const string Button_Cancel = "Button_Cancel";
        public const string Button_Edit = "Button_Edit";
        public const string Button_Save = "Button_Save";
        public const string Button_Delete = "Button_Delete";
        /// <summary>
        /// Short noun keys; Notes also appears in DashboardStrings with the same value, so the two
        /// classes share that key string.
        /// </summary>
        public const string Name = "Name";
        public const string AccessLabels = "Access labels";
        public const string Users = "Users";
        public const string Roles = "Roles";
        public const string Groups = "Groups";
        public const string Projects = "Projects";
        public const string Accounts = "Accounts";
        public const string AssignedAccounts = "AssignedAccounts";
        public const string Departments = "Departments";
        public const string Services = "Services";
        public const string Project = "Project";
        public const string Tenants = "Tenants";
        public const string LastModified = "LastModified";
        public const string ExternalSystems = "ExternalSystems";
        public const string Settings = "Settings";
        public const string Models = "Models";
        public const string ExternalObjectId = "ExternalObjectId";
        public const string ShowExternalObjectId = "ShowExternalObjectId";
        public const string Id = "Id";
        public const string ClientSecret = "ClientSecret";
        public const string AllowUserCreation = "AllowUserCreation";
        public const string Notes = "Notes";
        public const string ExternalSystem = "ExternalSystem";
        public const string LogLevel = "LogLevel";
        public const string ShowLoginUserClaims = "ShowLoginUserClaims";
        /// <summary>
        /// ReturnToOverview and ReturnToOverviewButton are different keys with different values, so
        /// a link-style text and a button caption can be worded apart.
        /// </summary>
        public const string ReturnToOverview = "ReturnToOverview";
        public const string SelectTenants = "SelectTenants";
        public const string Global = "Global";
        public const string ExternalSystemColumn = "ExternalSystemColumn";
        public const string ReturnToOverviewButton = "ReturnToOverviewButton";
        /// <summary>
        /// A string key, unrelated to the BwListingOptions.AllDocuments enum member despite the
        /// shared name; one is text, the other a number.
        /// </summary>
        public const string AllDocuments = "AllDocuments";
        public const string SearchPlaceholder = "SearchPlaceholder";
        public const string SelectAll = "SelectAll";
        public const string DeselectAll = "DeselectAll";
        /// <summary>
        /// Tooltip keys end in Tooltip and the column keys below end in Column; the suffix is part
        /// of the key text and must be kept when referencing.
        /// </summary>
        public const string DeleteFilesTooltip = "DeleteFilesTooltip";
        public const string AddNoteTooltip = "AddNoteTooltip";
        public const string AssignTagsTooltip = "AssignTagsTooltip";
        public const string MoveFilesUpTooltip = "MoveFilesUpTooltip";
        public const string MoveFilesDownTooltip = "MoveFilesDownTooltip";
        public const string MoveFilesTooltip = "MoveFilesTooltip";
        /// <summary>
        /// Column header keys for a file list; they are independent of the CSV_Header_ keys further
        /// down even where the subjects overlap.
        /// </summary>
        public const string FilenameColumn = "FilenameColumn";
        public const string DateColumn = "DateColumn";
        public const string PagesColumn = "PagesColumn";
        public const string NoteColumn = "NoteColumn";
        public const string TagsColumn = "TagsColumn";
        /// <summary>
        /// Message keys follow Message_&lt;Kind&gt;_..., where the kind is Error, Spinner, Success
        /// or an entity name, for example Message_Spinner_Role_Creating or Message_Role_Added.
        /// </summary>
        public const string Message_Import_Groups_Scope_Required = "Message_Import_Groups_Scope_Required";
        public const string Message_Import_Users_Scope_Required = "Message_Import_Users_Scope_Required";
        public const string Message_Error_DownloadUsers = "Message_Error_DownloadUsers";
        public const string Message_Error_General = "Message_Error_General";
        /// <summary>
        /// A second general error key beside Message_Error_General, with a different value, so the
        /// two never resolve to the same entry.
        /// </summary>
        public const string Message_Error_General_Parameter = "Message_Error_General_Parameter";
        public const string Message_Error_RoleInUse = "Message_Error_RoleInUse";
        public const string Message_Error_UserDelete = "Message_Error_UserDelete";
        public const string Message_Error_UserPasswordUpdate = "Message_Error_UserPasswordUpdate";
        public const string Message_Error_UserCreate = "Message_Error_UserCreate";
        public const string Message_Error_InitializingLocalUsers = "Message_Error_InitializingLocalUsers";
        /// <summary>
        /// Per entity the message keys come in sets: a result after the change, a delete dialog
        /// title and question, and spinner text while the change runs, e.g.
        /// Message_Role_Delete_Title with Message_Role_Delete_Confirm.
        /// </summary>
        public const string Message_Role_Updated = "Message_Role_Updated";
        public const string Message_Role_Deleted = "Message_Role_Deleted";
        public const string Message_Role_Added = "Message_Role_Added";
        public const string Message_Role_Delete_Title = "Message_Role_Delete_Title";
        public const string Message_Role_Delete_Confirm = "Message_Role_Delete_Confirm";
        /// <summary>
        /// Spinner keys use Updating, Deleting, Creating or Loading, while result keys use Updated,
        /// Deleted or Added; both forms are separate entries and neither is derived from the other.
        /// </summary>
        public const string Message_Spinner_Role_Updating = "Message_Spinner_Role_Updating";
        public const string Message_Spinner_Role_Deleting = "Message_Spinner_Role_Deleting";
        public const string Message_Spinner_Role_Creating = "Message_Spinner_Role_Creating";
        public const string Message_Spinner_Roles_Loading = "Message_Spinner_Roles_Loading";
        public const string Message_Error_Role_Create = "Message_Error_Role_Create";
        public const string Message_Error_Role_Initializing = "Message_Error_Role_Initializing";

        /// <summary>
        /// Department message key names mirror the role set above, with the entity name swapped in.
        /// </summary>
        public const string Message_Department_Updated = "Message_Department_Updated";
        public const string Message_Department_Deleted = "Message_Department_Deleted";
        public const string Message_Department_Added = "Message_Department_Added";
        public const string Message_Department_Delete_Title = "Message_Department_Delete_Title";
        public const string Message_Department_Delete_Confirm = "Message_Department_Delete_Confirm";
        public const string Message_Spinner_Department_Updating = "Message_Spinner_Department_Updating";
        public const string Message_Spinner_Department_Deleting = "Message_Spinner_Department_Deleting";
        public const string Message_Spinner_Department_Creating = "Message_Spinner_Department_Creating";
        public const string Message_Spinner_Departments_Loading = "Message_Spinner_Departments_Loading";
        public const string Message_Error_Department_Initializing = "Message_Error_Role_Initializing";

        public const string Message_Error_Department_Updating = "Message_Error_Department_Updating";
        public const string Message_Error_Department_Create = "Message_Error_Role_Create";

        public const string Message_Tenant_Updated = "Message_Tenant_Updated";
        public const string Message_Tenant_Deleted = "Message_Tenant_Deleted";
        public const string Message_Tenant_Added = "Message_Tenant_Added";
        public const string Message_Tenant_Delete_Title = "Message_Tenant_Delete_Title";
        public const string Message_Tenant_Delete_Confirm = "Message_Tenant_Delete_Confirm";
        public const string Message_Spinner_Tenant_Updating = "Message_Spinner_Updating";
        public const string Message_Spinner_Tenant_Deleting = "Message_Spinner_Deleting";
        public const string Message_Spinner_Tenant_Creating = "Message_Spinner_Creating";
        public const string Message_Spinner_Tenant_Loading = "Message_Spinner_Loading";
        /// <summary>
        /// Tenants have two initializing error keys, Message_Error_InitializingTenants and
        /// Message_Error_Tenant_Initializing, each with its own value, so a caller must pick the
        /// one it means.
        /// </summary>
        public const string Message_Error_InitializingTenants = "Message_Error_InitializingTenants";
        public const string Message_Error_Tenant_Create = "Message_Error_Tenant_Create";
        public const string Message_Error_Tenant_Initializing = "Message_Error_Tenant_Initializing";
        public const string Message_ExternalSystem_Updated = "Message_ExternalSystem_Updated";
        public const string Message_ExternalSystem_Deleted = "Message_ExternalSystem_Deleted";
        public const string Message_ExternalSystem_Added = "Message_ExternalSystem_Added";
        public const string Message_ExternalSystem_Delete_Title = "Message_ExternalSystem_Delete_Title";
        public const string Message_ExternalSystem_Delete_Confirm = "Message_ExternalSystem_Delete_Confirm";
        public const string Message_Spinner_ExternalSystem_Updating = "Message_Spinner_ExternalSystem_Updating";
        public const string Message_Spinner_ExternalSystem_Deleting = "Message_Spinner_ExternalSystem_Deleting";
        public const string Message_Spinner_ExternalSystem_Creating = "Message_Spinner_ExternalSystem_Creating";
        public const string Message_Spinner_ExternalSystems_Loading = "Message_Spinner_ExternalSystems_Loading";
        public const string Message_Error_ExternalSystem_Create = "Message_Error_ExternalSystem_Create";
        public const string Message_Error_ExternalSystem_Initializing = "Message_Error_ExternalSystem_Initializing";
        public const string Message_Account_Updated = "Message_Account_Updated";
        public const string Message_Spinner_Account_Updating = "Message_Spinner_Account_Updating";
        public const string Message_Spinner_Accounts_Loading = "Message_Spinner_Accounts_Loading";
        public const string Message_Error_InitializingAccounts = "Message_Error_InitializingAccounts";
        public const string Message_Workflow_Updated = "Message_Workflow_Updated";
        public const string Message_Spinner_Workflow_Updating = "Message_Spinner_Workflow_Updating";
        public const string Message_Spinner_Workflows_Loading = "Message_Spinner_Workflows_Loading";
        public const string Message_Error_InitializingWorkflows = "Message_Error_InitializingWorkflows";
        public const string Message_Spinner_Group_Updating = "Message_Spinner_Group_Updating";
        public const string Message_Spinner_Group_Deleting = "Message_Spinner_Group_Deleting";
        public const string Message_Spinner_Group_Creating = "Message_Spinner_Group_Creating";
        public const string Message_Spinner_Groups_Loading = "Message_Spinner_Groups_Loading";
        public const string Message_Error_InitializingGroups = "Message_Error_InitializingGroups";
        public const string Message_Error_Group_Create = "Message_Error_Group_Create";
        public const string Message_Spinner_User_Deleting = "Message_Spinner_User_Deleting";
        public const string Message_Spinner_Users_Loading = "Message_Spinner_Users_Loading";
        public const string Message_Spinner_User_Updating = "Message_Spinner_User_Updating";
        public const string Message_Spinner_Users_Adding = "Message_Spinner_Users_Adding";
        public const string Message_User_Updated = "Message_User_Updated";
        /// <summary>
        /// Keys for the case where no departments or projects are available to choose.
        /// </summary>
        public const string No_Available_Departments = "No_Available_Departments";
        public const string No_Available_Projects = "No_Available_Projects";
        /// <summary>
        /// Placeholder keys spell PlaceHolder with a capital H, unlike SearchPlaceholder above; the
        /// exact casing is part of each key and must match when referenced.
        /// </summary>
        public const string PlaceHolder_Select_Projects = "PlaceHolder_Select_Projects";
        public const string PlaceHolder_Select_Accounts = "PlaceHolder_Select_Accounts";
        public const string PlaceHolder_Select_Modules = "PlaceHolder_Select_Modules";
        public const string PlaceHolder_Select_Departments = "PlaceHolder_Select_Departments";
        public const string PlaceHolder_Select_Workflows = "PlaceHolder_Select_Workflows";
        public const string PlaceHolder_Select_Profiles = "PlaceHolder_Select_Profiles";
        public const string PlaceHolder_Select_Actions = "PlaceHolder_Select_Actions";
        /// <summary>
        /// Both PlaceHolder_Select_Project and PlaceHolder_Select_Projects exist, singular and
        /// plural, as separate keys with separate values.
        /// </summary>
        public const string PlaceHolder_Select_Project = "PlaceHolder_Select_Project";
        public const string PlaceHolder_Select_Roles = "PlaceHolder_Select_Roles";
        public const string PlaceHolder_Select_Organization = "PlaceHolder_Select_Organization";
        public const string PlaceHolder_Select_Tenants = "PlaceHolder_Select_Tenants";
        public const string PreferredAccounts = "PreferredAccounts";
        public const string Process_New_Objects = "Process_New_Objects";
        public const string Process_Pending_Rule_Matching = "Process_Pending_Rule_Matching";
        public const string Process_Pending_Activities = "Process_Pending_Activities";
        public const string Role_Modules = "Role_Modules";
        public const string Message_Spinner_Services_Loading = "Message_Spinner_Services_Loading";

        public const string Message_Spinner_Service_Updating = "Message_Spinner_Service_Updating";
        public const string Message_Service_Updated = "Message_Service_Updated";
        /// <summary>
        /// Each of Start, Stop, Restart and Abort has a matching
        /// Message_Service_&lt;Action&gt;_Title and _Confirm pair below, so keeping the set
        /// complete means a new action needs all three keys.
        /// </summary>
        public const string Button_Service_Start = "Button_Service_Start";
        public const string Button_Service_Stop = "Button_Service_Stop";
        public const string Button_Service_Restart = "Button_Service_Restart";
        public const string Button_Service_Abort = "Button_Service_Abort";
        /// <summary>
        /// Service_State labels the field; Stopped, Idle and Processing are its three value keys.
        /// </summary>
        public const string Service_State = "Service_State";
        public const string Service_State_Stopped = "Service_State_Stopped";
        public const string Service_State_Idle = "Service_State_Idle";
        public const string Service_State_Processing = "Service_State_Processing";
        public const string Service_LastLogUpdated = "Service_LastLogUpdated";
        public const string Service_ConfigLoaded = "Service_ConfigLoaded";
        public const string Service_Never = "Service_Never";
        public const string Service_Server = "Service_Server";
        public const string Service_AllServers = "Service_AllServers";
        public const string Message_Service_Start_Title = "Message_Service_Start_Title";
        public const string Message_Service_Start_Confirm = "Message_Service_Start_Confirm";
        public const string Message_Service_Stop_Title = "Message_Service_Stop_Title";
        public const string Message_Service_Stop_Confirm = "Message_Service_Stop_Confirm";
        public const string Message_Service_Restart_Title = "Message_Service_Restart_Title";
        public const string Message_Service_Restart_Confirm = "Message_Service_Restart_Confirm";
        public const string Message_Service_Abort_Title = "Message_Service_Abort_Title";
        public const string Message_Service_Abort_Confirm = "Message_Service_Abort_Confirm";
        public const string Message_Spinner_Projects_Loading = "Message_Spinner_Projects_Loading";


        public const string Message_Group_Delete_Title = "Message_Group_Delete_Title";
        public const string Message_Group_Delete_Confirm = "Message_Group_Delete_Confirm";
        public const string Message_Group_Updated = "Message_Group_Updated";
        public const string Message_Group_Deleted = "Message_Group_Deleted";
        public const string Message_Group_Added = "Message_Group_Added";

        public const string Message_Error_InitializingProjects = "Message_Error_InitializingProjects";
        public const string Message_Error_InitializingServices = "Message_Error_InitializingServices";

        public const string Message_Spinner_Project_Updating = "Message_Spinner_Project_Updating";

        public const string Message_Project_Updated = "Message_Project_Updated";

        /// <summary>
        /// Load and import-selected keys, one pair for groups and one for users, alongside
        /// ImportGroups_Title and ImportUsers_Title.
        /// </summary>
        public const string LoadGroups = "LoadGroups";
        public const string LoadUsers = "LoadUsers";
        public const string ImportSelectedGroups = "ImportSelectedGroups";
        public const string ImportSelectedUsers = "ImportSelectedUsers";

        public const string GroupName = "GroupName";

        // CSV Headers
        public const string CSV_Header_Username = "CSV_Header_Username";
        /// <summary>
        /// The CSV_Header_ prefix keeps these keys apart from same-named label keys such as Email
        /// or TenantId; eight header keys are declared in all.
        /// </summary>
        public const string CSV_Header_Email = "CSV_Header_Email";
        public const string CSV_Header_Blocked = "CSV_Header_Blocked";
        public const string CSV_Header_Administrator = "CSV_Header_Administrator";
        public const string CSV_Header_Roles = "CSV_Header_Roles";
        public const string CSV_Header_Departments = "CSV_Header_Departments";
        public const string CSV_Header_TenantId = "CSV_Header_TenantId";
        public const string CSV_Header_AccessLabels = "CSV_Header_AccessLabels";

        // CSV Values
        public const string CSV_Value_Yes = "CSV_Value_Yes";
        /// <summary>
        /// CSV_Value_Yes and CSV_Value_No are keys as well, not the literal words themselves.
        /// </summary>
        public const string CSV_Value_No = "CSV_Value_No";

        // Messages
        public const string Message_Error_LoadingUsers_ElevatedPermissions = "Message_Error_LoadingUsers_ElevatedPermissions";
        /// <summary>
        /// These permission and scope errors are separate keys from the
        /// Message_Import_*_Scope_Required pair above.
        /// </summary>
        public const string Message_Error_LoadingGroups_ReadAllScope = "Message_Error_LoadingGroups_ReadAllScope";
        /// <summary>
        /// Success and failure keys, one each, for the outcome of a project reload.
        /// </summary>
        public const string Message_Success_ProjectsReloaded = "Message_Success_ProjectsReloaded";
        public const string Message_Error_ProjectsReloadFailed = "Message_Error_ProjectsReloadFailed";
        public const string Message_Spinner_AddingGroups = "Message_Spinner_AddingGroups";
        public const string Message_Error_RoleUpdate = "Message_Error_RoleUpdate";
        public const string Message_Error_ExternalSystem_Updating = "Message_Error_ExternalSystem_Updating";
        public const string Message_Error_ExternalSystem_Deleting = "Message_Error_ExternalSystem_Deleting";

        // Models Page
        public const string Models_Usable = "Models_Usable";
        public const string Models_NoFolders = "Models_NoFolders";
        public const string Models_NoModelsInFolder = "Models_NoModelsInFolder";
        /// <summary>
        /// Precision, Recall and F1 are standard classification measures; MacroAvg and WeightedAvg
        /// label the two common ways of averaging them across labels.
        /// </summary>
        public const string Models_OverallPerformance = "Models_OverallPerformance";
        public const string Models_Precision = "Models_Precision";
        public const string Models_Recall = "Models_Recall";
        public const string Models_F1 = "Models_F1";
        public const string Models_MacroAvg = "Models_MacroAvg";
        public const string Models_WeightedAvg = "Models_WeightedAvg";
        public const string Models_PerLabelPerformance = "Models_PerLabelPerformance";
        public const string Models_Label = "Models_Label";
        /// <summary>
        /// Total, Train, Validation and Test label the dataset split counts; the per-label split
        /// has its own heading key.
        /// </summary>
        public const string Models_DatasetSplit = "Models_DatasetSplit";
        public const string Models_Total = "Models_Total";
        public const string Models_Train = "Models_Train";
        public const string Models_Validation = "Models_Validation";
        public const string Models_Test = "Models_Test";
        public const string Models_PerLabelDatasetSplit = "Models_PerLabelDatasetSplit";
        public const string Models_ModelInfo = "Models_ModelInfo";
        /// <summary>
        /// Training time has one key per unit, seconds and minutes.
        /// </summary>
        public const string Models_TrainingTimeSec = "Models_TrainingTimeSec";
        public const string Models_TrainingTimeMin = "Models_TrainingTimeMin";
        public const string Models_TrainedDateUtc = "Models_TrainedDateUtc";
        public const string Models_Epochs = "Models_Epochs";
        public const string Models_ConfusionMatrix = "Models_ConfusionMatrix";
    }
}
