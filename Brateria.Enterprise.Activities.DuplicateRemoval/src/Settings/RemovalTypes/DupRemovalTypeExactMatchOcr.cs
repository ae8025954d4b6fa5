/*
 * OCR-cleanup exact matching adds no settings of its own. Save, Load and Validate only defer to
 * the base, and Load returns the same instance.
 */
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes
{
	[Serializable]
	public class DupRemovalTypeExactMatchOcr : DupRemovalTypeBase
	{
		public override XmlElement SaveToXml(XmlDocument xml)
		{
			return base.SaveToXml(xml);
		}

		public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
		{
			base.LoadFromXml(xnMain, optional);
			return this;
		}

		public override List<ValidateResult> Validate()
		{
			return base.Validate();
		}
	}
}
