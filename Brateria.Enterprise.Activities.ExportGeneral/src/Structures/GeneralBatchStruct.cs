/*
 * Adds typed views over two string fields of StatsExportBatch: the export file name, and the
 * export format stored by name in ExportClass.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Common.Structures;
using Newtonsoft.Json;

namespace Brateria.Enterprise.Activities.ExportGeneral.Structures
{
    [Serializable]
    public class GeneralBatchStruct : StatsExportBatch
    {
        [JsonIgnore]
        [NotMapped]
        public string GenExportFileName
        {
            get => ExportName;
            set => ExportName = value;
        }
        [JsonIgnore]
        [NotMapped]
        public ExportSettings.GeneralExportFormats GenExportFormat
        {
            get
            {
                // An empty or blank ExportClass reads as Xml; otherwise the stored name is parsed,
                // so TextFile round-trips and an unknown name throws ArgumentException.
                if (!string.IsNullOrWhiteSpace(ExportClass))
                {
                    return (ExportSettings.GeneralExportFormats)Enum.Parse(typeof(ExportSettings.GeneralExportFormats), ExportClass);
                }

                return ExportSettings.GeneralExportFormats.Xml;
            }           
            set => ExportClass = value.ToString();
        }
    }
}
