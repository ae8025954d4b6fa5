/*
 * Holds the folder content hash calculation mode for the FolderContentHashes action. The mode is
 * saved as its integer value inside the element created by the base class, and validation rejects
 * it when that integer is not a defined FolderHashCalculationMode member.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Activities.Inventory.Settings
{
    [Serializable]
    public sealed class FolderContentHashSettings : InventoryActionSettings
    {
        public FolderHashCalculationMode Mode { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement xn = xml.CreateElement(nameof(Mode));
            xn.InnerText = ((int)Mode).ToString();
            xnMain.AppendChild(xn);

            return xnMain;
        }

        public override InventoryActionSettings LoadFromXml(XmlNode node, bool optional)
        {
            // The element is always loaded as optional, whatever the caller passes.
            Mode = (FolderHashCalculationMode)SettingsLoader.LoadInteger(node, nameof(Mode), true);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            // Catches integers read from XML that match no enum member.
            if (!Enum.IsDefined(Mode))
            {
                return [new ValidateResult("Invalid folder content hash calculation mode.")];
            }

            return [];
        }
    }
}
