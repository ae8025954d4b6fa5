using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters
{
    /// <summary>
    /// Common base for the filters. Holds the enabled flag and writes it inside an element named
    /// after the filter's runtime type.
    /// </summary>
    [Serializable]
    public class BaseFilter : IValidate
    {
        public bool IsEnabled { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            
            XmlElement x = xml.CreateElement(GetType().Name);

            var el = xml.CreateElement(nameof(IsEnabled));
            // bool.ToString writes True or False.
            el.InnerText = IsEnabled.ToString();
            x.AppendChild(el);
            return x;
        }

        /// <summary>
        /// Receives the filter's own element. Subclasses select it from the parent node before
        /// calling here.
        /// </summary>
        public virtual  BaseFilter LoadFromXml(XmlNode xnThisNode, bool optional)
        {
          
                IsEnabled = SettingsLoader.LoadBoolean(xnThisNode, nameof(IsEnabled), optional);

            return this;
        }
        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {

            var rc = new List<ValidateResult>();
            return rc;
        }
    }
}
