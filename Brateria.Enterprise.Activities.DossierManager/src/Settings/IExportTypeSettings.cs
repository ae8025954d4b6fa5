/*
 * Defines an authentication enum with ApiKey as its only value and an export-settings contract
 * that loads from and saves to XML.
 */
using Brateria.Enterprise.Common.Interfaces;
using System.Xml;

namespace Brateria.Enterprise.Activities.DossierManager.Settings
{
    public enum AuthenticationTypes
    {
        ApiKey,
    }

    public interface IExportTypeSettings : IValidate, IMigrate
    {
        IExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional);
        XmlElement SaveToXml(XmlDocument xml);
    }
}
