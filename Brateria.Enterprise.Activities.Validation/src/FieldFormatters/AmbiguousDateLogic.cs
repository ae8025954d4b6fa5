/*
 * Enumerates rules for picking one date among several candidates; each member carries a
 * Description attribute text.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;

public enum AmbiguousDateLogic
{
    [Description("First date in list")]
    FirstValidInList,
    [Description("Nearest date from today")]
    NearestValidFromToday,
    [Description("Nearest date in the past")]
    NearestValidDateInPast,
    [Description("Nearest date in the future")]
    NearestValidDateInFuture,
}
