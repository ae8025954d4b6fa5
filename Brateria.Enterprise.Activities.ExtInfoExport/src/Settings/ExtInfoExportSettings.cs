/*
 * Settings profile for the extended-information export. It nests the spreadsheet options and adds
 * the overwrite flag, writing both to XML after the base profile data. Validation and migration
 * are passed on to the nested options. ExtInfoExporter requires this type and rejects any other
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.ExtInfoExport.Settings;

[Serializable]
public class ExtInfoExportSettings : SettingsProfile, IValidate, IMigrate
{
    /// <summary>
    /// The nested options always exist, so the save, validate and migrate calls can use them
    /// without a null check.
    /// </summary>
    public ExtInfoExportSettings()
    {
        ArchiveXlsSettings = new ArchiveXlsSettings();
    }

    [ConfigurationHelp("Folder, filename, logo and output behavior for the generated extended-information spreadsheet.")]
    public ArchiveXlsSettings ArchiveXlsSettings { get; set; }

    [ConfigurationHelp("Allows an existing spreadsheet at the generated output path to be overwritten.")]
    public bool Overwrite { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // The element is named after the runtime type's full name, falling back to the short name
        // when the full name is null.
        var lcfg = xml.CreateElement(this.GetType().FullName ?? this.GetType().Name);
        lcfg = SaveBaseToXml(xml, lcfg);
        var xnSettings = ArchiveXlsSettings.SaveToXml(xml);
        lcfg.AppendChild(xnSettings);
        var xn = xml.CreateElement("Overwrite");
        xn.InnerText = Overwrite.ToString();
        lcfg.AppendChild(xn);
        return lcfg;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        LoadBaseToXml(xnMain);
        // If the nested element is missing, the nested options keep their current values, which
        // are the constructor defaults on a new instance.
        var xnSettings = xnMain.SelectSingleNode("ArchiveXlsSettings");
        if (xnSettings != null)
        {
            ArchiveXlsSettings.LoadFromXml(xnSettings, optional);
        }

        Overwrite = SettingsLoader.LoadBoolean(xnMain, "Overwrite", optional);
        return this;
    }

    /// <summary>
    /// Only the nested spreadsheet options are validated; the Overwrite flag needs no check.
    /// </summary>
    public override List<ValidateResult> Validate()
    {
        var rl = new List<ValidateResult>();
        rl.AddRange(ArchiveXlsSettings.Validate());
        return rl;
    }

    public override void Migrate(ConfigMigration migration)
    {
        ArchiveXlsSettings.Migrate(migration);
    }
}
