/*
 * Holds only an Id and a Name. Validation always returns an empty list, there are no child
 * components, and no component id is ever claimed or rewritten, so copy-paste steps leave the
 * field unchanged.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	[Serializable]
	public sealed class SelectionListLocatorField : ILocatorField, IValidate, IItemsCopyPaste
	{
		public Guid Id { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// parentIds is not read, and a new empty list is returned on every call.
		/// </summary>
		public List<ValidateResult> Validate(List<Guid> parentIds)
		{
			return new List<ValidateResult>();
		}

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
			return Array.Empty<IItemsCopyPaste>();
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
