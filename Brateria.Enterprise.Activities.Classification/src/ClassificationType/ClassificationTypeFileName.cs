/*
 * Settings for a classification condition on a file name. A single Pattern string is added to the
 * base XML element and read back from it, and Validate always reports no problems.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeFileName : ActivityProcessType
    {

        public string Pattern { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);

            var xnEntry = xml.CreateElement("Pattern");
            // Pattern is written as it is, so a null Pattern gives an element with no text.
            xnEntry.InnerText = Pattern;
            xnMain.AppendChild(xnEntry);

            return xnMain;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // The optional flag is passed through to SettingsLoader unchanged.
            Pattern = SettingsLoader.LoadString(xnMain, "Pattern", optional);

            return this;
        }

        /// <summary>
        /// No checks are made on Pattern; the list is always empty.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var retValue = new List<ValidateResult>();

            return retValue;
        }

    }
}
