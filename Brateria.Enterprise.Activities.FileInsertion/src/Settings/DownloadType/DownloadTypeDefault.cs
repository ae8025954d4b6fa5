/*
 * The default download choice, adding nothing to DownloadTypeBase's empty save, load and validate
 * behavior.
 */
using System;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings.DownloadType
{
    [Serializable]
    public class DownloadTypeDefault : DownloadTypeBase
    {

        public DownloadTypeDefault()
        {
            
        }
        
    }
}
