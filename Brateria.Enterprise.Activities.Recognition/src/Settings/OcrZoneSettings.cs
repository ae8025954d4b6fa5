/*
 * Zone profile for machine-printed text, keeping its dictionary as an id that is resolved on
 * demand through the GetDictionarySettings event. SaveToXml writes the base recognition fields
 * first and then one child element per own property, named after the property; LoadFromXml reads
 * the same names back in the same order. Languages round-trips as enum names joined by ";".
 * HasComponentId and ReplaceComponentId let callers find and retarget profiles that point at a
 * given dictionary id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Recognition.Contracts.Configuration;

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
        /// <summary>
        /// The Dictionary getter raises this with DictionaryId; with no handler attached the getter
        /// returns null.
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDictionarySettings;

        /// <summary>
        /// Guid.Empty means no dictionary: the Dictionary getter then returns null without raising
        /// the event.
        /// </summary>
        public Guid DictionaryId { get; set; }

        /// <summary>
        /// Characters the zone may hold (empty: any).
        /// </summary>
        public string CharSet { get; set; } = string.Empty;

        public bool AllowWordsFromDictionaryOnly { get; set; }

        /// <summary>
        /// Pattern the zone's text must match (empty: any).
        /// </summary>
        public string Pattern { get; set; } = string.Empty;

        /// <summary>
        /// Saved as its integer value.
        /// </summary>
        public RecognitionFieldMarkingType FieldMarkingType { get; set; }

        /// <summary>
        /// Saved as names joined by ";", e.g. English and German give "English;German"; an empty
        /// list saves as an empty string.
        /// </summary>
        public List<OcrLanguages> Languages { get; set; } = new List<OcrLanguages>();

        [XmlIgnore]
        public List<OcrLanguages> SupportedLanguages => Enum.GetValues<OcrLanguages>().ToList();

        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public BaseDataset Dictionary
        {
            get => DictionaryId == Guid.Empty ? null : GetDictionarySettings?.Invoke(DictionaryId);
            // Only the id is kept, so null clears it to Guid.Empty, and a later get returns
            // whatever the event handler gives for that id.
            set => DictionaryId = value?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// A zone profile carries no separate engine settings object.
        /// </summary>
        [XmlIgnore]
        public override object RecogEngineSettings => null;

        public override bool HasComponentId(Guid id)
        {
            // The Guid.Empty check keeps an empty query from matching a profile with no
            // dictionary.
            return base.HasComponentId(id) || (id != Guid.Empty && id == DictionaryId);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
            // No empty-id check here: with oldId equal to Guid.Empty, an unset DictionaryId takes
            // newId.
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
            el = xml.CreateElement(nameof(CharSet));
            el.InnerText = CharSet;
            x.AppendChild(el);
            el = xml.CreateElement(nameof(AllowWordsFromDictionaryOnly));
            el.InnerText = AllowWordsFromDictionaryOnly.ToString();
            x.AppendChild(el);
            // The last three fields go through a tuple array; each still becomes one child element
            // holding its text.
            foreach (var (name, value) in new[] { (nameof(Pattern), Pattern), (nameof(FieldMarkingType), ((int)FieldMarkingType).ToString()), (nameof(Languages), string.Join(";", Languages)) })
            {
                el = xml.CreateElement(name);
                el.InnerText = value;
                x.AppendChild(el);
            }
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            // Base fields load first, matching the order SaveToXml writes them.
            LoadRecognitionBaseFromXml(xn, optional);
            // All of this profile's own fields pass true rather than the caller's optional flag.
            DictionaryId = SettingsLoader.LoadGuid(xn, nameof(DictionaryId), true);
            CharSet = SettingsLoader.LoadString(xn, nameof(CharSet), true);
            AllowWordsFromDictionaryOnly = SettingsLoader.LoadBoolean(xn, nameof(AllowWordsFromDictionaryOnly), true);
            Pattern = SettingsLoader.LoadString(xn, nameof(Pattern), true);
            // The cast has no range check, so an unknown number gives an unnamed enum value.
            FieldMarkingType = (RecognitionFieldMarkingType)SettingsLoader.LoadInteger(xn, nameof(FieldMarkingType), true);
            // RemoveEmptyEntries turns an empty string into an empty list; Enum.Parse throws on a
            // name OcrLanguages lacks.
            Languages = SettingsLoader.LoadString(xn, nameof(Languages), true).Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<OcrLanguages>).ToList();
            return this;
        }
    }
}
