using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// Profile for machine-printed text in zones. Its dictionary is looked up through the static
    /// event the document process wires; the database events let the designer add or replace it.
    /// </summary>
    [Serializable]
    public class OcrZoneSettings : BaseRecognitionSettings
    {
        public static event Action<BaseDataset, bool> AddDatabaseGlobal;
        public static event Action<BaseDataset> ReplaceDatabaseGlobal;
        public static event Func<Guid, BaseDataset> GetDictionarySettings;

        public Guid DictionaryId { get; set; }

        [XmlIgnore]
        public BaseDataset Dictionary => DictionaryId == Guid.Empty ? null : GetDictionarySettings?.Invoke(DictionaryId);

        [XmlIgnore]
        public override object RecogEngineSettings => null;

        public override bool HasComponentId(Guid id)
        {
            return base.HasComponentId(id) || (id != Guid.Empty && id == DictionaryId);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
            if (DictionaryId == oldId)
                DictionaryId = newId;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveRecognitionBaseToXml(xml, x);
            var el = xml.CreateElement(nameof(DictionaryId));
            el.InnerText = DictionaryId.ToString();
            x.AppendChild(el);
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadRecognitionBaseFromXml(xn, optional);
            DictionaryId = SettingsLoader.LoadGuid(xn, nameof(DictionaryId), true);
            return this;
        }
    }
}
