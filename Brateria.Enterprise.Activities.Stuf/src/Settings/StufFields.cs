/*
 * Defines the field names that a StUF import can map, as string constants. StufImportSettings
 * seeds its field links under the same strings as the first six of them. It looks those links up
 * without regard to case.
 */
namespace Brateria.Enterprise.Activities.Stuf.Settings
{
    public static class StufFields
    {
        public const string ZENDERORGANISATIE = "Zender.Organisatie";
        public const string ZENDERAPPLICATIE = "Zender.Applicatie";
        public const string ONTVANGERORGANISATIE = "Ontvanger.Organisatie";
        public const string ONTVANGERAPPLICATIE = "Ontvanger.Applicatie";
        public const string ONTVANGERADMINISTRATIE = "Ontvanger.Administratie";
        /// <summary>
        /// In a new StufImportSettings, the link under this name holds the text "&lt;Loaded from
        /// API&gt;" rather than an empty value.
        /// </summary>
        public const string DOCIDENTIFICATIE = "DocIdentificatie";
        public const string ZAAKIDENTIFICATIE = "ZaakIdentificatie";
        /// <summary>
        /// The names from here down have no link seeded in the StufImportSettings constructor.
        /// </summary>
        public const string OBJECTDCTOMSCHRIJVING = "Object.Dct.Omschrijving";
        public const string OBJECTDCTCATEGORIE = "Object.Dct.Categorie";
        public const string OBJECTBESCHRIJVING = "Object.Beschrijving";
        public const string OBJECTTTITEL = "Object.Titel";
        public const string OBJECTTAAL = "Object.Taal";
        public const string OBJECTVERSIE = "Object.Versie";
        public const string OBJECTSTATUS = "Object.Status";
        public const string OBJECTAUTEUR = "Object.Auteur";
        public const string OBJECTVERTROUWELIJKAANDUIDING = "Object.VertrouwelijkAanduiding";
        public const string OBJECTVERZENDDATUM = "Object.VerzendDatum";
        public const string OBJECTCREATIEDATUM = "Object.CreatieDatum";
        public const string OBJECTONTVANGSTDATUM = "Object.OntvangstDatum";
        public const string OBJECTFORMAAT = "Object.Formaat";
        public const string FILENAME = "FileName";
    }
}
