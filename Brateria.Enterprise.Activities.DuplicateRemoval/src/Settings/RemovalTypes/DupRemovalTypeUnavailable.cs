/*
 * Stands in for a mode that can no longer be run. Load keeps the node's raw XML without calling
 * the base, and Save writes it back unchanged. Validate always returns one result telling the user
 * to choose another mode.
 */
using System.Xml;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes
{
	[Serializable]
	public sealed class DupRemovalTypeUnavailable : DupRemovalTypeBase
	{
		private string _originalXml;

		public override ActivityProcessType LoadFromXml(XmlNode node, bool optional)
		{
			// The base loader is skipped, so no base properties are set here, and a null node
			// leaves the stored XML null.
			_originalXml = node?.OuterXml;
			return this;
		}

		public override XmlElement SaveToXml(XmlDocument xml)
		{
			// With nothing kept from Load, this falls back to the base serialization.
			if (string.IsNullOrEmpty(_originalXml))
				return base.SaveToXml(xml);

			var doc = new XmlDocument();
			doc.LoadXml(_originalXml);
			// The copy is reparsed and imported so that the returned element belongs to the
			// caller's document.
			return (XmlElement)xml.ImportNode(doc.DocumentElement, true);
		}

		public override List<ValidateResult> Validate() => new()
		{
			new ValidateResult("This duplicate mode is no longer available. Select a supported mode before running the flow.")
		};
	}
}
