/*
 * Holds the spreadsheet output options for the export: target folder, filename, logo path, whether
 * field values are converted as text or as paths, and whether the file joins the batch instead of
 * going to disk. It also handles their XML round trip, validation and path migration. SaveToXml
 * writes one child element per property under an ArchiveXlsSettings element, and LoadFromXml reads
 * the same element names back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ExtInfoExport.Settings;

[Serializable]
public class ArchiveXlsSettings : IMigrate
{
    /// <summary>
    /// The strings start empty so that a new instance can be saved and validated without null
    /// values.
    /// </summary>
    public ArchiveXlsSettings()
    {
        ArchiveFolder = "";
        FileName = "";
        LogoFilename = "";
    }

    public string ArchiveFolder { get; set; }
    public string FileName { get; set; }
    public string LogoFilename { get; set; }
    public bool ParseValuesAsText { get; set; }
    public bool AddToDocCollection { get; set; }

    /// <summary>
    /// Booleans are stored through ToString, as 'True' or 'False'.
    /// </summary>
    public XmlElement SaveToXml(XmlDocument xml)
    {
        var main = xml.CreateElement("ArchiveXlsSettings");
        XmlElement xn = null!;
        SaveValueToXml(xml, xn, main, ArchiveFolder, "ArchiveFolder");
        SaveValueToXml(xml, xn, main, FileName, "FileName");
        SaveValueToXml(xml, xn, main, LogoFilename, "LogoFilename");
        SaveValueToXml(xml, xn, main, ParseValuesAsText.ToString(), "ParseValuesAsText");
        SaveValueToXml(xml, xn, main, AddToDocCollection.ToString(), "AddToDocCollection");
        return main;
    }

    /// <summary>
    /// Returns the same instance so calls can be chained; the optional flag is passed to each
    /// loader call.
    /// </summary>
    public ArchiveXlsSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        ArchiveFolder = SettingsLoader.LoadString(xnMain, "ArchiveFolder", optional);
        FileName = SettingsLoader.LoadString(xnMain, "FileName", optional);
        LogoFilename = SettingsLoader.LoadString(xnMain, "LogoFilename", optional);
        ParseValuesAsText = SettingsLoader.LoadBoolean(xnMain, "ParseValuesAsText", optional);
        AddToDocCollection = SettingsLoader.LoadBoolean(xnMain, "AddToDocCollection", optional);
        return this;
    }

    /// <summary>
    /// Creates an element named after the property, sets its text and appends it to the given
    /// parent element.
    /// </summary>
    private void SaveValueToXml(XmlDocument xml, XmlElement xn, XmlElement xnFolder, string? propValue, string propName)
    {
        xn = xml.CreateElement(propName);
        xn.InnerText = propValue!;
        xnFolder.AppendChild(xn);
    }

    /// <summary>
    /// A logo filename is always required. The folder, filename and existence checks apply only
    /// when the file goes to disk rather than into the batch. Values containing '{' are not checked
    /// on disk, because the exporter resolves them through the field populator at export time.
    /// </summary>
    public virtual List<ValidateResult> Validate()
    {
        var rl = new List<ValidateResult>();
        if (string.IsNullOrEmpty(LogoFilename))
            rl.Add(new ValidateResult("XLSFiles: Logo filename not set"));
        if (!AddToDocCollection)
        {
            if (string.IsNullOrEmpty(ArchiveFolder))
                rl.Add(new ValidateResult("XLSFiles: Folder not set"));
            if (string.IsNullOrEmpty(FileName))
                rl.Add(new ValidateResult("XLSFiles: Filename not set"));
            if (!ArchiveFolder.Contains("{") && !Directory.Exists(ArchiveFolder))
                rl.Add(new ValidateResult("XLSFiles: Export folder does not exist"));
            if (!LogoFilename.Contains("{") && !File.Exists(LogoFilename))
                rl.Add(new ValidateResult("XLSFiles: Logofile does not exist"));
        }

        return rl;
    }

    /// <summary>
    /// All three paths are migrated as outgoing-folder values.
    /// </summary>
    public virtual void Migrate(ConfigMigration migration)
    {
        ArchiveFolder = migration.Migrate(ArchiveFolder, MigrationProperties.OutgoingFolder, false);
        FileName = migration.Migrate(FileName, MigrationProperties.OutgoingFolder, false);
        LogoFilename = migration.Migrate(LogoFilename, MigrationProperties.OutgoingFolder, false);
    }
}
