/*
 * Two settings enums: where an invalid batch is sent, per the Description texts, and how a
 * close-batch dialog behaves.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.DocReview.Settings
{
    public enum InvalidDocReviewActions
    {
        [Description("Send batch to document review module")]
        SendToDocReviewModule = 0,
        [Description("Send batch to error flow")]
        SendToError = 1
    }

    public enum CloseBatchDialogLogic
    {
        FocusNo = 0,
        FocusYes = 1,
        NoDialog = 2
    }
}
