/*
 * Contract for export format settings that save to and load from XML, and also validate and
 * migrate.
 */
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ExportGeneral.Settings
{
    public interface IExportSettingsGeneralType : IValidate, IMigrate
    {
        IExportSettingsGeneralType LoadFromXml(XmlNode xnMain, bool optional);
        XmlElement SaveToXml(XmlDocument xml);
    }
}
