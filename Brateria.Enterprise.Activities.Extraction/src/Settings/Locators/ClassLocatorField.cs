/*
 * Serializable locator field that carries only an Id and a Name. It has no copy-paste behaviour:
 * the store, unstore, update and replace methods do nothing. It reports no child components and
 * matches no component id.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class ClassLocatorField : ILocatorField, IValidate, IItemsCopyPaste
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Ignores ParentIds and returns a new empty list on each call, so this field never reports
        /// a validation result.
        /// </summary>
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

        public IEnumerable<IItemsCopyPaste> GetChildComponents() => Array.Empty<IItemsCopyPaste>();

        public bool HasComponentId(Guid id) => false;

        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
        }
    }
}
