/*
 * Holds string keys for the dashboard page: title, chart and tile editing controls, buttons and a
 * corrupted batch error pair. As with the admin keys, each value repeats its constant's name.
 */
namespace Brateria.Enterprise.Portal.Resources.Pages
{
    public static class DashboardStrings
    {
        public const string Dashboard_Title = "Dashboard_Title";
        public const string Chart_Placeholder = "Chart_Placeholder";
        public const string EditTileSettings_Title = "EditTileSettings_Title";
        public const string Button_Close = "Button_Close";
        public const string EnableEditing_Label = "EnableEditing_Label";
        public const string Settings_EditTitle = "Settings_EditTitle";
        public const string Button_AddTile = "Button_AddTile";
        public const string Button_Cancel_ToolTip = "Button_Cancel_ToolTip";
        public const string Notes = "Notes";
        public const string Button_Cancel = "Button_Cancel";
        public const string Button_Save = "Button_Save";
        /// <summary>
        /// Title and content are separate keys, so the error heading and body text can be worded
        /// independently.
        /// </summary>
        public const string Message_Error_CorruptedBatch_Title = "Message_Error_CorruptedBatch_Title";
        public const string Message_Error_CorruptedBatch_Content = "Message_Error_CorruptedBatch_Content";

        public const string Chart_ByAccount_Title = "Chart_ByAccount_Title";



    }
}
