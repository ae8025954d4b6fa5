/*
 * Gives the color and mono settings a shared default: saving yields an empty element named after
 * the runtime type, loading returns the object unchanged, and validation reports nothing.
 * Subclasses override all three.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;


namespace Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings
{
    [Serializable]
    public class CompressionSettingsBase : IValidate
    {
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(this.GetType().FullName);

            return xnMain;
        }

        public virtual CompressionSettingsBase LoadFromXml(XmlNode xn, bool optional)
        {
            return this;
        }

        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var output = new List<ValidateResult>();

            return output;
        }
    }
}
