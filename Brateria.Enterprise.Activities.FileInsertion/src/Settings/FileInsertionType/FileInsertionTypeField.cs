/*
 * The extraction-field insertion type, taking all behavior from ActivityProcessTypeField
 * unchanged.
 */
using System;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings.FileInsertionType
{
    [Serializable]
    public class FileInsertionTypeField : Brateria.Enterprise.Common.Settings.ActivityProcessTypeField
    {
    }

}
