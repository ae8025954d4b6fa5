/*
 * Holds a notification's target ids, message text and last send time as mutable internal
 * properties, with no behaviour.
 */
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Core
{
    class NotificationTracking
    {
        internal string ObjectMainId { get; set; }
        internal string ObjectSubId { get; set; }
        internal string Message { get; set; }
        internal DateTime LastSend { get; set; }
    }
}
