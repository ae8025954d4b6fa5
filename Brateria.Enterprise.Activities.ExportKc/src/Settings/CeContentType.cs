/*
 * A named Kofax content type with its field links, read from and written to an XML child element
 * whose name the caller passes in. ExportSettings creates a fresh instance for each class slot and
 * calls LoadFromXml, which returns null when that element is absent, and SaveToXml writes the same
 * layout back. Only Name and FieldLinks are persisted by these methods; Id, ContentTypeId, Parent
 * and AvailableFields are not.
 */
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common;
using System;
using System.Linq;
using Brateria.Enterprise.Common.Exceptions;

namespace Brateria.Enterprise.Activities.ExportKc.Settings
{
    [Serializable()]
    public class CeContentType : ICEContentType, IValidate
    {
        public CeContentType()
        {
            FieldLinks = new List<FieldLink>();
        }

        public CeContentType(string name)
        {
            this.FieldLinks = new List<FieldLink>();
            this.Name = name;
        }

        public string ContentTypeId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public ICEContentType Parent { get; set; }
        public List<FieldLink> FieldLinks { get; set; }
        public List<string> AvailableFields { get; set; }

        public ICEContentType LoadFromXml(XmlNode xnMain, bool optional, string type)
        {
            // A missing element yields null rather than an empty object, and callers treat null as
            // a slot that is not configured.
            XmlNode crumb = xnMain.SelectSingleNode(type);
            if (crumb == null)
            {
                return null;
            }

            Name = SettingsLoader.LoadString(crumb, "Name", optional);
            try
            {
                XmlNode crumbChildNode = crumb.SelectSingleNode("FieldLinks");
                if (crumbChildNode != null)
                {
                    // Links are appended to the existing list, so calling LoadFromXml twice on one
                    // instance duplicates them.
                    foreach (XmlNode childNode in crumbChildNode.ChildNodes)
                    {
                        FieldLinks.Add(new FieldLink().LoadFromXml(childNode, optional));
                    }
                }
            }
            catch (Exception)
            {
                // When optional is set, a failure while reading links is swallowed, and any links
                // read before the failure are kept.
                if (!optional)
                {
                    throw new LoadConfigFileException("Error loading configuration. Field missing or invalid: " + type + " FieldLinks");
                }
            }

            return this;
        }

        public virtual XmlElement SaveToXml(XmlDocument xml, string type)
        {
            XmlElement xe = xml.CreateElement(type);

            var xec = xml.CreateElement("Name");
            xec.InnerText = Name;
            xe.AppendChild(xec);
            // add field links
            var xecf = xml.CreateElement("FieldLinks");
            // Links with a null or empty Value are dropped here, so they do not survive a save and
            // reload.
            foreach (FieldLink field in FieldLinks.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                xecf.AppendChild(field.SaveToXml(xml));
            }
            xe.AppendChild(xecf);
            return xe;
        }

        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // Always returns an empty list, so a content type never reports a problem.
            return new List<ValidateResult>();
        }
    }

}
