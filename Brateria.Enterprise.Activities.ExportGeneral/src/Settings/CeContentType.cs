/*
 * Holds the field links of a named content type and reads and writes them as a ContentType_
 * element, suffixed with the type argument, whose FieldLinks child has one node per link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ExportGeneral.Settings
{
    [Serializable]
    public class CeContentType : ICEContentType, IValidate
    {
        private string _name;
        private string _id;

        /// <summary>
        /// Both constructors create FieldLinks, so a new instance never starts with a null list.
        /// </summary>
        public CeContentType(string name)
        {
            FieldLinks = [];
            _name = name;
        }

        public CeContentType()
        {
            FieldLinks = [];
        }

        public ICEContentType ContentType { get; set; }

        public string ContentTypeId { get => _id; set => _id = value; }

        public int Id { get; set; }

        public string Name { get => _name; set => _name = value; }

        public List<FieldLink> FieldLinks { get; set; }

        public ICEContentType LoadFromXml(XmlNode xnMain, bool optional, string type)
        {
            var xn = xnMain.SelectSingleNode("ContentType_" + type);
            // A missing element under optional leaves the object unchanged.
            if (xn == null && optional)
            {
                return this;
            }

            Name = SettingsLoader.LoadString(xn, "Name", optional);
            ContentTypeId = SettingsLoader.LoadString(xn, "ContentTypeId", optional);

            try
            {
                var links = xn.SelectSingleNode("FieldLinks");
                if (links != null)
                {
                    // Links are appended to the current list, so loading into an instance that
                    // already has links keeps the old ones as well.
                    foreach (XmlNode node in links.ChildNodes)
                    {
                        FieldLinks.Add(new FieldLink().LoadFromXml(node, optional));
                    }
                }
            }
            catch (Exception)
            {
                // When optional, a failure while reading links is ignored and the links read
                // before it stay.
                if (!optional)
                {
                    throw new LoadConfigFileException("Error loading configuration. Field missing or invalid: " + type + " FieldLinks");
                }
            }

            return this;
        }

        public virtual XmlElement SaveToXml(XmlDocument xml, string type)
        {
            var root = xml.CreateElement("ContentType_" + type);
            var el = xml.CreateElement("Name");
            el.InnerText = Name;
            root.AppendChild(el);

            el = xml.CreateElement("ContentTypeId");
            el.InnerText = ContentTypeId;
            root.AppendChild(el);

            var propertyLinks = xml.CreateElement("FieldLinks");
            // Links with a null or empty Value are not written, so they are gone after a save and
            // reload.
            foreach (var link in FieldLinks.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                propertyLinks.AppendChild(link.SaveToXml(xml));
            }
            root.AppendChild(propertyLinks);

            return root;
        }

        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // Always reports no problems.
            return [];
        }
    }
}
