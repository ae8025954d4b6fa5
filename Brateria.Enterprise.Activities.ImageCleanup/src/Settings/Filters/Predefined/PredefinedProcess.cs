/*
 * Abstract base for predefined cleanup processes; XmlInclude lets XmlSerializer handle a
 * PredefLzwContrast through a base-typed member. By default SaveToXml writes an empty element
 * named after the runtime type, and LoadFromXml loads nothing.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Predefined
{
    [Serializable]
    [XmlInclude(typeof(PredefLzwContrast))]
    public abstract class PredefinedProcess
    {
        public PredefinedProcessTypes PredefinedProcessType { get; set; }
        public virtual bool HasSettings => false;
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType ().Name);

            return x;
        }
        public virtual PredefinedProcess LoadFromXml(XmlNode xn, bool optional)
        {
            return this;
        }


    }



}
