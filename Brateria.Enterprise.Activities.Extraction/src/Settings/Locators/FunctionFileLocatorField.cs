/*
 * Describes one named output field of the function-file locator, identified by Id. Validation
 * always returns an empty list. The field reports no child components and owns no component ids,
 * and its store and id-replacement methods do nothing.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class FunctionFileLocatorField : ILocatorField
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            return new List<ValidateResult>();
        }

        internal BaseLocator StoredLocator { get; set; }

        public void StoreItems()
        {
        }

        public void UnStoreItems()
        {
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            return [];
        }

        public bool HasComponentId(Guid id)
        {
            return false;
        }

        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
        }
    }
}
