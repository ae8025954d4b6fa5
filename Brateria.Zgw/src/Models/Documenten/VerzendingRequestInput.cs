using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Request body for creating or updating a dispatch record. Unlike the response models it has no
/// url and no extension-data bag, so unknown members are not round-tripped.
/// </summary>
public class VerzendingRequestInput
{
	/// <summary>
	/// Optional; the server decides whether it may be left out.
	/// </summary>
	[JsonPropertyName("betrokkene")]
	public string? Betrokkene { get; set; }

	/// <summary>
	/// URL naar het INFORMATIEOBJECT in de Documenten API waarover een verzending geregistreerd wordt.
	/// </summary>
	[JsonPropertyName("informatieobject")]
	public string Informatieobject { get; set; }

	/// <summary>
	/// Non-nullable without an initializer: a new instance holds null here until it is set, and the
	/// serializer writes whatever it holds.
	/// </summary>
	[JsonPropertyName("aardRelatie")]
	public string AardRelatie { get; set; }

	[JsonPropertyName("toelichting")]
	public string? Toelichting { get; set; }


	/// <summary>
	/// De datum waarop het document ontvangen is.
	/// </summary>
	[JsonPropertyName("ontvangstdatum")]
	public DateOnly? Ontvangstdatum { get; set; }

	/// <summary>
	/// De datum waarop het document verzonden is. Verzenddatum is niet vereist wanneer de entiteit is een ZGW-API.
	/// </summary>
	[JsonPropertyName("verzenddatum")]
	public DateOnly? Verzenddatum { get; set; }

	/// <summary>
	/// Kept apart from "contactpersoonnaam"; both may be sent.
	/// </summary>
	[JsonPropertyName("contactPersoon")]
	public string? ContactPersoon { get; set; }

	[JsonPropertyName("contactpersoonnaam")]
	public string? Contactpersoonnaam { get; set; }

	/// <summary>
	/// Uses the request-input address types, not the ones used for responses.
	/// </summary>
	[JsonPropertyName("binnenlandsCorrespondentieadres")]
	public BinnenlandsCorrespondentieadresVerzendingRequestInput? BinnenlandsCorrespondentieadres { get; set; }

	[JsonPropertyName("buitenlandsCorrespondentieadres")]
	public BuitenlandsCorrespondentieadresVerzendingRequestInput? BuitenlandsCorrespondentieadres { get; set; }

	[JsonPropertyName("correspondentiePostadres")]
	public BuitenlandsCorrespondentiepostadresVerzendingRequestInput? CorrespondentiePostadres { get; set; }

	[JsonPropertyName("faxnummer")]
	public string? Faxnummer { get; set; }

	[JsonPropertyName("emailadres")]
	public string? Emailadres { get; set; }

	/// <summary>
	/// Left unset, it is still written as null unless the serializer options ignore nulls.
	/// </summary>
	[JsonPropertyName("mijnOverheid")]
	public bool? MijnOverheid { get; set; }

	[JsonPropertyName("telefoonnummer")]
	public string? Telefoonnummer { get; set; }
}
