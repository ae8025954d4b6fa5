/*
 * Lists the outgoing mail transports; the settings store the chosen transport as its integer
 * value.
 */
namespace Brateria.Enterprise.Activities.MailNotification.Settings
{

    public enum OutgoingMailTypes
    {
        Smtp = 0,

        Exchange = 1,
    }
}
