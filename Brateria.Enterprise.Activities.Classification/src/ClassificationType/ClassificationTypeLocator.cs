/*
 * Settings for a classification condition that uses a locator. The locator is resolved by id from
 * LocatorsCollection, and Validate reports when none resolves. The component id methods only
 * delegate to the base type.
 */
using System;
using Brateria.Enterprise.Activities.Extraction.Settings;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeLocator : ActivityProcessTypeLocator
    {
        public override ILocator Locator
        {
            // Looked up on every read; an empty locatorId yields null without a lookup.
            get => locatorId == Guid.Empty ? null : LocatorsCollection.GetItem(locatorId);
            // Only the Id is stored. Null resets it to Guid.Empty.
            set => locatorId = value != null ? value.Id : Guid.Empty;
        }

        /// <summary>
        /// One message is added when the locator id is empty or does not resolve.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var retValue = new List<ValidateResult>();

            if (Locator == null)
            {
                retValue.Add(new ValidateResult("Classification locator type has no valid locator set"));
            }

            return retValue;
        }

        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id))
            {
                return true;
            }

            return false;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
        }

    }
}
