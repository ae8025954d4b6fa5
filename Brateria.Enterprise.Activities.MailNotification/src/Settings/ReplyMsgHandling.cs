/*
 * Lists three ways of handling a reply message: send it now, store it, or send a stored one. Each
 * has a readable Description.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.MailNotification.Settings
{

    public enum ReplyMsgHandling
    {
        [Description("Send reply now")] SendReply = 0,

        [Description("Store the reply for later use")] StoreReply = 1,
        
        [Description("Send a previously stored reply")] SendStoredReply = 2,
    }
}
