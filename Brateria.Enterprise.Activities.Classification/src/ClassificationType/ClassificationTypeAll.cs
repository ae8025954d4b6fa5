/*
 * Serializable ActivityProcessType subclass that adds no members, relying entirely on its base
 * class.
 */
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Settings;
using System;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeAll : ActivityProcessType
    {
        public ClassificationTypeAll() : base()
        {
        }
    }
}
