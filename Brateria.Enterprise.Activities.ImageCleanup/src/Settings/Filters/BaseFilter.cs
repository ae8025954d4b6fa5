/*
 * Base class for the cleanup filter settings. It stores the IsEnabled flag, writes it inside an
 * element named after the runtime type, and reads it back from whatever element the caller passes
 * in. Subclasses that override LoadFromXml first select their own child element from the parent
 * and then call this base method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters
{
    [Serializable]
    public class BaseFilter : IValidate
    {
        public bool IsEnabled { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            
            XmlElement x = xml.CreateElement(GetType().Name);

            var el = xml.CreateElement(nameof(IsEnabled));
            // A bool's ToString gives True or False.
            el.InnerText = IsEnabled.ToString();
            x.AppendChild(el);
            return x;
        }

        /// <summary>
        /// xnThisNode must already be the filter's own element, not its parent.
        /// </summary>
        public virtual  BaseFilter LoadFromXml(XmlNode xnThisNode, bool optional)
        {
          
                IsEnabled = SettingsLoader.LoadBoolean(xnThisNode, nameof(IsEnabled), optional);

            return this;
        }

        /// <summary>
        /// Reads a whole-number setting the subclasses store as an attribute of their element; an
        /// absent or unreadable attribute keeps the fallback.
        /// </summary>
        protected static int ReadInt(XmlNode node, string name, int fallback)
        {
            // For example, "12" gives 12, but "1,000" and "4.5" fall back because
            // NumberStyles.Integer allows only whitespace and a leading sign. A null node or a
            // missing attribute also falls back.
            int result;
            return int.TryParse(node?.Attributes?[name]?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallback;
        }

        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {

            var rc = new List<ValidateResult>();
            return rc;
        }
    }
}
