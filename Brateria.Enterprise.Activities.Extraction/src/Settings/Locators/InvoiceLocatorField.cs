using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	/// <summary>
	/// Invoice locator field settings
	/// </summary>
	[Serializable]
	public class InvoiceLocatorField : IInvoiceLocatorField, ILocatorField, IValidate, IItemsCopyPaste
	{
		/// <summary>
		/// Event handler for resolving locator items
		/// </summary>
		public static event Func<Guid, ILocator> GetLocator;

		/// <summary>
		/// An internal default invoice locator settings object
		/// </summary>
		public InvoiceLocatorField()
		{
			Results = new List<IAlternative>();
		}

		/// <summary>
		/// Field is trainable or not
		/// </summary>
		public bool IsTrainable { get; set; }

		/// <summary>
		/// Field show in header fields mapping rules, even if not visible in the fields collection
		/// </summary>
		public bool IsFixedField { get; set; }

		/// <summary>
		/// Get or set the field id
		/// </summary>
		public Guid Id { get; set; }

		/// <summary>
		/// Get or set the field name
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Get or set the maximum alternatives
		/// </summary>
		public int MaxAlternatives { get; set; }

		/// <summary>
		/// Get or set the alternative index
		/// </summary>
		public int AlternativeIndex { get; set; }

		/// <summary>
		/// Get or set the default value
		/// </summary>
		public string DefaultValue { get; set; }

		/// <summary>
		/// Get or set the locator id
		/// </summary>
		private Guid _locatorId;

		/// <summary>
		/// Get or set the merge characters
		/// </summary>
		public string MergeChars { get; set; }

		/// <summary>
		/// Get or set the locator id
		/// </summary>
		public Guid LocatorId
		{
			get => _locatorId;
			set
			{
				// Guid.Empty is ignored, so assigning it never clears the link. Only setting
				// Locator to null resets the id.
				if (!value.Equals(Guid.Empty))
				{
					_locatorId = value;
				}
			}
		}

		/// <summary>
		/// Get or set the locator
		/// </summary>
		public ILocator Locator
		{
			get
			{
				// No locator is linked, so neither the event nor the collection is consulted.
				if (_locatorId.Equals(Guid.Empty))
					return null;
				else
					return GetLocator != null ? GetLocator(_locatorId) : LocatorsCollection.GetItem(_locatorId);
			}
			set
			{
				if (value == null)
				{
					_locatorId = Guid.Empty;
				}
				else
				{
					_locatorId = value.Id;
				}
			}
		}

		/// <summary>
		/// Get or set the alternatives
		/// </summary>
		public List<IAlternative> Results { get; set; }

		/// <summary>
		/// Save the invoice locator field settings to XML
		/// </summary>
		/// <param name="xml"></param>
		/// <returns></returns>
		public virtual XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement xnMain = xml.CreateElement("Field");

			XmlElement xeTemp = xml.CreateElement("Id");
			xeTemp.InnerText = Id.ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("Name");
			xeTemp.InnerText = Name;
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("DefaultValue");
			xeTemp.InnerText = DefaultValue;
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("MaxAlternatives");
			xeTemp.InnerText = MaxAlternatives.ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("AlternativeIndex");
			xeTemp.InnerText = AlternativeIndex.ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("LocatorId");
			xeTemp.InnerText = LocatorId.ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("MergeChars");
			xeTemp.InnerText = MergeChars;
			xnMain.AppendChild(xeTemp);

			return xnMain;
		}

		/// <summary>
		/// Load the invoice locator field settings from XML
		/// </summary>
		/// <param name="xnMain"></param>
		/// <param name="optional"></param>
		/// <returns></returns>
		public virtual IInvoiceLocatorField LoadFromXml(XmlNode xnMain, bool optional)
		{
			Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
			Name = SettingsLoader.LoadString(xnMain, "Name", optional);
			DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
			MaxAlternatives = SettingsLoader.LoadInteger(xnMain, "MaxAlternatives", optional);
			AlternativeIndex = SettingsLoader.LoadInteger(xnMain, "AlternativeIndex", optional);
			MergeChars =  SettingsLoader.LoadString(xnMain, "MergeChars", optional);
			// Because the setter ignores Guid.Empty, an empty loaded id keeps whatever locator id
			// this instance already held.
			LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
			return this;
		}

        internal BaseLocator StoredLocator { get; set; }

        public void StoreItems()
        {
            if (Locator != null)
            {
                // Locator is resolved anew on every read, so the resolved instance is kept here
                // for the paste steps that follow.
                StoredLocator = Locator as BaseLocator;
                StoredLocator.StoreItems();
            }
        }

        public void UnStoreItems()
        {
            // Without a prior StoreItems call, this only resets the stored locator to null.
            StoredLocator?.UnStoreItems();
            StoredLocator = null;
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // Yields nothing until StoreItems has captured a locator.
            if (StoredLocator != null)
            {
                yield return StoredLocator;
            }
        }

        public bool HasComponentId(Guid id)
        {
            // This is also true for Guid.Empty when no locator is linked.
            return LocatorId == id;
        }

        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if(LocatorId == oldId)
            {
                // Passing Guid.Empty as newId leaves the old id in place, since the setter ignores
                // it.
                LocatorId = newId;
            }
        }

        /// <summary>
        /// Validate field settings
        /// </summary>
        /// <param name="parentIds"></param>
        /// <returns></returns>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return new List<ValidateResult>();
        }
    }
}
