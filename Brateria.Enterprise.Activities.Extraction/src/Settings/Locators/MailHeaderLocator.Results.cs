/*
 * Holds the data shapes for mail header locating. MailPart gathers OCR words together with a mail
 * address and six name strings, tagged by a part type. MailHeaderLocatorResult exposes the same
 * seven parts as alternatives. MailHeaderLocatorField carries only an Id and a Name, and its
 * validation and copy-paste members do nothing.
 */
#region SettingsLoader

using System;
using System.Collections.Generic;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

#endregion

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	internal class MailPart
	{
		/// <summary>
		/// Starts as an empty list, so words can be added without a null check.
		/// </summary>
		public List<OcrWord> Words { get; set; } = new List<OcrWord>();

		public string MailAddress { get; set; }
		public string NamePart1 { get; set; }
		public string NamePart2 { get; set; }
		public string NamePart3 { get; set; }
		public string NamePart4 { get; set; }
		public string NamePart5 { get; set; }
		public string NamePart6 { get; set; }

		public MailPartTypes MailPartType { get; set; }
	}

	[Serializable]
	public class MailHeaderLocatorResult : Brateria.Enterprise.Common.Interfaces.IMailHeaderLocatorResult
	{
		public IAlternative MailAddress { get; set; }
		public IAlternative NamePart1 { get; set; }
		public IAlternative NamePart2 { get; set; }
		public IAlternative NamePart3 { get; set; }
		public IAlternative NamePart4 { get; set; }
		public IAlternative NamePart5 { get; set; }
		public IAlternative NamePart6 { get; set; }
	}

	[Serializable]
	public class MailHeaderLocatorField : ILocatorField
	{
		public Guid Id { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// Always returns an empty list, so this field never reports a validation problem.
		/// </summary>
		public List<ValidateResult> Validate(List<Guid> ParentIds)
		{
			return new List<ValidateResult>();
		}

		internal BaseLocator StoredLocator { get; set; }

		public void StoreItems() { }
		public void UnStoreItems() { }
		public void UpdateFromStored(RulePasteLogic logic) { }
		public IEnumerable<IItemsCopyPaste> GetChildComponents() => Array.Empty<IItemsCopyPaste>();
		public bool HasComponentId(Guid id) => false;
		public void ReplaceComponentId(Guid oldId, Guid newId) { }
	}
}
