/*
 * Occasions that can trigger validation confirmation: an invalid field, or every zone selection
 * document, page or unconfident field.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.ZoneSelection.Settings
{
    public enum ValidationConfirmTypes
    {
        [Description("On invalid field")]
        InvalidField,
        [Description("On every document with zone selection")]
        ZoneSelectionDocument,
        [Description("On every page with zone selection")]
        ZoneSelectionPage,
        /// <summary>
        /// Upper and Lower differ only in which confidence limit marks a field unconfident.
        /// </summary>
        [Description("On every unconfident zone selection field (upper limit)")]
        ZoneSelectionFieldUnconfidentUpper,
        [Description("On every unconfident zone selection field (lower limit")]
        ZoneSelectionFieldUnconfidentLower,
    }
}
