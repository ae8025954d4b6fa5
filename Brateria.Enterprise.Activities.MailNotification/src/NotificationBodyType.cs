/*
 * Names the two notification body kinds: inline content or external.
 */
namespace Brateria.Enterprise.Activities.MailNotification
{
    public enum NotificationBodyType
    {
        Content = 0,
        External = 1
    }
}
