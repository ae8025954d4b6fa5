namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Filters for listing documents. Each property maps to the query parameter named in its ZgwQuery
/// attribute; the second argument is false on every property here.
/// </summary>
public sealed class EnkelvoudiginformatieobjectListQuery
{
	/// <summary>Bevat de unieke identificatie, binnen een gegeven bronorganisatie, van het INFORMATIEOBJECT</summary>
	[ZgwQuery("identificatie", false)]
	public string? Identificatie { get; set; }

	/// <summary>Bevat het RSIN van de Niet-natuurlijk persoon zijnde de organisatie die het informatieobject heeft gecreëerd of ontvangen en als eerste in een samenwerkingsketen heeft vastgelegd.</summary>
	[ZgwQuery("bronorganisatie", false)]
	public string? Bronorganisatie { get; set; }

	/// <summary>URL-referentie naar het OBJECT</summary>
	[ZgwQuery("objectinformatieobjecten_object", false)]
	public string? ObjectinformatieobjectenObject { get; set; }

	/// <summary>Het OBJECTTYPE van het OBJECT</summary>
	[ZgwQuery("objectinformatieobjecten_objectType", false)]
	public string? ObjectinformatieobjectenObjectType { get; set; }

	/// <summary>
	/// Een lijst van trefwoorden, gescheiden door een komma: `trefwoorden=foo,test,bar`.
	/// Met deze queryparam worden alle INFORMATIEOBJECTen geretourneerd waar tenminste één van de
	/// opgegeven trefwoorden in `INFORMATIEOBJECT.trefwoorden` voorkomt.
	/// </summary>
	[ZgwQuery("trefwoorden", false)]
	public List<string>? Trefwoorden { get; set; }

	/// <summary>
	/// Geef details weer over relaties die erin resideren door het schrijven van [haakjes-notatie] (https://ether.utrechtproeftuin.nl/om-te-lezen/haakjes-notatie/) van relaties in `expand` query-parameter,
	/// bv. `?expand=zaak(status)` zal alle statussen of `zaak(status.statustype,status.statustoelichting)` ook de nadere details van statustype en statustoelichting ontvangen.
	/// </summary>
	[ZgwQuery("expand", false)]
	public string? Expand { get; set; }

	/// <summary>Het paginanummer van het gewenste resultaat.</summary>
	[ZgwQuery("page", false)]
	public long? Page { get; set; }
}
