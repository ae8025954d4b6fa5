/*
 * Wraps one case-management HTTP API. Each public operation picks an HTTP verb and a relative
 * path, then hands them to the shared Transport from the base class with an optional body and
 * query object, and returns a ZgwResult. Every asynchronous operation has a synchronous twin that
 * passes the same call to ZgwSync.Run. GetDossierAsync is the one composite path: it retrieves a
 * case, then runs six list requests against that case one after another, draining every page of
 * each into a ZaakDossier through Collect. Collect follows next-page links through NextPageAsync
 * from the base class and stops at the first failure, an empty body, or a next link it has already
 * followed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Brateria.Zgw;

/// <summary>
/// Holds no fields of its own. Every method works through the Transport and helpers inherited from
/// ZgwApiClient, and because the class is sealed these routes cannot be overridden in a subclass.
/// </summary>
public sealed class ZakenClient : ZgwApiClient
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly cannot construct the client
    /// directly. The transport goes to the base class, which exposes it as Transport to every
    /// method below.
    /// </summary>
    internal ZakenClient(ZgwTransport transport) : base(transport) { }
    /// <summary>
    /// Calls Transport.Resolve only for its effect and discards the resolved value, so whatever
    /// acceptance or rejection a URL gets comes entirely from Resolve.
    /// </summary>
    internal void ValidateResourceUrl(string url)=>Transport.Resolve(url);
    /// <summary>
    /// Starts by retrieving the case itself. A failed retrieval is passed back through Convert with
    /// a null dossier, so the caller sees the case error and none of the six list requests is sent.
    /// For example, a uuid the API rejects costs exactly one request and yields a failed
    /// ZgwResult&lt;ZaakDossier&gt;.
    /// </summary>
    public async System.Threading.Tasks.Task<ZgwResult<ZaakDossier>> GetDossierAsync(string uuid,System.Threading.CancellationToken cancellationToken=default)
    {var z=await ZaakRetrieveAsync(uuid,cancellationToken).ConfigureAwait(false);if(!z.IsSuccess)return z.Convert<ZaakDossier>(null);
        // The case URL is the filter value for five of the six list steps. A successful response
        // without one is therefore turned into an InvalidResponse failure before any list is
        // requested.
        if(z.Data?.Url is null)return ZgwResult<ZaakDossier>.Failure("InvalidResponse","Case response did not contain a URL.");
        // The dossier is created before the list steps so each Collect call can append straight
        // into its lists. The URL is copied into a local, so the lambdas below capture that string
        // rather than reading z.Data again.
        var d=new ZaakDossier{Zaak=z.Data};var url=z.Data.Url;
        // The six steps run strictly in this order, each awaited before the next starts, so the
        // requests are sequential rather than concurrent. Properties are fetched by the case uuid
        // through the nested path; the other five lists are fetched by filtering their top-level
        // collections on the case URL. On the first failing step the loop returns that failure
        // together with the partly filled dossier. If the roles step fails, Eigenschappen and
        // Documenten are complete, Rollen holds any pages read before the failure, and the last
        // three lists stay empty and are never requested.
        foreach(var step in new Func<Task<ZgwResult<ZgwEmpty>>>[]
        {()=>Collect<Models.Zaken.ZaakEigenschapExpanded>(()=>ZaakeigenschapListAsync(uuid,cancellationToken),d.Eigenschappen,cancellationToken),
         ()=>Collect<Models.Zaken.ZaakInformatieObjectExpanded>(()=>ZaakinformatieobjectListAsync(new(){Zaak=url},cancellationToken),d.Documenten,cancellationToken),
         ()=>Collect<Models.Zaken.RolExpanded>(()=>RolListAsync(new(){Zaak=url},cancellationToken),d.Rollen,cancellationToken),
         ()=>Collect<Models.Zaken.StatusExpanded>(()=>StatusListAsync(new(){Zaak=url},cancellationToken),d.Statussen,cancellationToken),
         ()=>Collect<Models.Zaken.ResultaatExpanded>(()=>ResultaatListAsync(new(){Zaak=url},cancellationToken),d.Resultaten,cancellationToken),
         ()=>Collect<Models.Zaken.ZaakObjectExpanded>(()=>ZaakobjectListAsync(new(){Zaak=url},cancellationToken),d.Objecten,cancellationToken)})
        {var r=await step().ConfigureAwait(false);if(!r.IsSuccess)return r.Convert<ZaakDossier>(d);}
        // Reached only when all six steps succeeded. The outcome returned is the case retrieval's
        // own result, converted so that it carries the finished dossier.
        return z.Convert<ZaakDossier>(d);
    }
    /// <summary>
    /// Synchronous form of GetDossierAsync. It runs the same sequence through ZgwSync.Run, which
    /// means at least seven requests when everything succeeds and more when any list spans several
    /// pages.
    /// </summary>
    public ZgwResult<ZaakDossier> GetDossier(string uuid,System.Threading.CancellationToken cancellationToken=default)=>ZgwSync.Run(()=>GetDossierAsync(uuid,cancellationToken));
    /// <summary>
    /// Drains a paged collection into target. The first delegate supplies the initial page, and
    /// each further page is fetched from the previous page's Next link. Results are appended page
    /// by page in the order received, and target is never cleared, so entries already added stay
    /// there even when a later page fails. The seen set records each next link followed, which
    /// bounds the loop when a server keeps pointing back at links it already gave.
    /// </summary>
    async System.Threading.Tasks.Task<ZgwResult<ZgwEmpty>> Collect<T>(Func<Task<ZgwResult<ZgwPage<T>>>> first,List<T> target,System.Threading.CancellationToken ct)
    {var seen=new HashSet<string>(StringComparer.Ordinal);var p=await first().ConfigureAwait(false);
        // Loops only while the latest page request succeeded. A failure from either the first call
        // or NextPageAsync ends the loop and falls through to the final return.
        while(p.IsSuccess)
        {if(p.Data is null)return ZgwResult<ZgwEmpty>.Failure("InvalidResponse","Collection response was empty.");
            // Results are added before the next link is examined, so the current page's items are
            // kept even when the walk ends on that page, including when it ends with the
            // repeated-link error.
            target.AddRange(p.Data.Results);var next=p.Data.Next;
            // A null or empty Next marks the last page and returns that page's success converted
            // to ZgwEmpty. HashSet.Add returns false for a link already present, which ends the
            // walk with an error. For example, with links A, then B, then A again, the walk fails
            // on the third page after that page's results were appended, having made three
            // requests in total.
            if(string.IsNullOrEmpty(next))return p.Convert<ZgwEmpty>(null);if(!seen.Add(next))return ZgwResult<ZgwEmpty>.Failure("InvalidResponse","API returned a repeated next-page URL.");
            // NextPageAsync is inherited from the base class. It receives the link exactly as the
            // server returned it, along with the same cancellation token as the first request.
            p=await NextPageAsync<T>(next,ct).ConfigureAwait(false);
        }
        // Only reached after a failed page request, so this returns that failure with its data
        // replaced by ZgwEmpty.
        return p.Convert<ZgwEmpty>(null);
    }
    /// <summary>
    /// List calls pass no body, and the optional filter goes in the query slot of
    /// Transport.SendAsync; a null query is forwarded as null. Every route here also hands
    /// SendAsync a fixed operation name string after the body and query.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ResultaatExpanded>>> ResultaatListAsync(Brateria.Zgw.Models.Zaken.ResultaatListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.ResultaatExpanded>>(HttpMethod.Get,"resultaten",null,query,"resultaat_list",cancellationToken);
    /// <summary>
    /// Every synchronous method has this shape: it wraps its async twin in a lambda for ZgwSync.Run
    /// and returns the ZgwResult directly, so both forms send identical requests.
    /// </summary>
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ResultaatExpanded>> ResultaatList(Brateria.Zgw.Models.Zaken.ResultaatListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ResultaatListAsync(query,cancellationToken));
    /// <summary>
    /// Create posts the full input as the body to the collection path with no query. The response
    /// is typed as the plain Resultaat model, not the expanded model that list and retrieve return.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.Resultaat>> ResultaatCreateAsync(Brateria.Zgw.Models.Zaken.ResultaatInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.Resultaat>(HttpMethod.Post,"resultaten",request,null,"resultaat_create",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.Resultaat> ResultaatCreate(Brateria.Zgw.Models.Zaken.ResultaatInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ResultaatCreateAsync(request,cancellationToken));
    /// <summary>
    /// Single-item routes pass the uuid through ZgwApiClient.Segment before appending it to the
    /// collection path, so the caller supplies the bare identifier rather than a path or URL.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ResultaatExpanded>> ResultaatRetrieveAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ResultaatExpanded>(HttpMethod.Get,"resultaten/" + ZgwApiClient.Segment(uuid),null,null,"resultaat_retrieve",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ResultaatExpanded> ResultaatRetrieve(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ResultaatRetrieveAsync(uuid,cancellationToken));
    /// <summary>
    /// Update sends the complete input model with PUT, while the partial update below uses PATCH;
    /// both target the same item path.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.Resultaat>> ResultaatUpdateAsync(System.String uuid,Brateria.Zgw.Models.Zaken.ResultaatInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.Resultaat>(HttpMethod.Put,"resultaten/" + ZgwApiClient.Segment(uuid),request,null,"resultaat_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.Resultaat> ResultaatUpdate(System.String uuid,Brateria.Zgw.Models.Zaken.ResultaatInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ResultaatUpdateAsync(uuid,request,cancellationToken));
    /// <summary>
    /// Only request.Content is sent as the body, so what gets serialized is whatever Content holds,
    /// and the ZgwPatch wrapper itself is never passed to the transport.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.Resultaat>> ResultaatPartialUpdateAsync(System.String uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedResultaatInput> request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.Resultaat>(HttpMethod.Patch,"resultaten/" + ZgwApiClient.Segment(uuid),request.Content,null,"resultaat_partial_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.Resultaat> ResultaatPartialUpdate(System.String uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedResultaatInput> request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ResultaatPartialUpdateAsync(uuid,request,cancellationToken));
    /// <summary>
    /// Delete sends no body and is typed ZgwEmpty, so only the result's success or failure carries
    /// information.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwEmpty>> ResultaatDestroyAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwEmpty>(HttpMethod.Delete,"resultaten/" + ZgwApiClient.Segment(uuid),null,null,"resultaat_destroy",cancellationToken);
    public ZgwResult<ZgwEmpty> ResultaatDestroy(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ResultaatDestroyAsync(uuid,cancellationToken));
    /// <summary>
    /// Roles are listed through the same query-filtered collection route that GetDossierAsync uses
    /// with the case URL.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.RolExpanded>>> RolListAsync(Brateria.Zgw.Models.Zaken.RolListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.RolExpanded>>(HttpMethod.Get,"rollen",null,query,"rol_list",cancellationToken);
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.RolExpanded>> RolList(Brateria.Zgw.Models.Zaken.RolListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.RolListAsync(query,cancellationToken));
    /// <summary>
    /// Roles have create, retrieve and destroy routes in this class but no update or partial
    /// update, so this class offers no way to modify an existing role in place.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.Rol>> RolCreateAsync(Brateria.Zgw.Models.Zaken.RolInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.Rol>(HttpMethod.Post,"rollen",request,null,"rol_create",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.Rol> RolCreate(Brateria.Zgw.Models.Zaken.RolInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.RolCreateAsync(request,cancellationToken));
    /// <summary>
    /// Retrieve returns the expanded role model, the same element type the role list pages contain,
    /// so a single role and a list entry can be handled alike.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.RolExpanded>> RolRetrieveAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.RolExpanded>(HttpMethod.Get,"rollen/" + ZgwApiClient.Segment(uuid),null,null,"rol_retrieve",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.RolExpanded> RolRetrieve(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.RolRetrieveAsync(uuid,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<ZgwEmpty>> RolDestroyAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwEmpty>(HttpMethod.Delete,"rollen/" + ZgwApiClient.Segment(uuid),null,null,"rol_destroy",cancellationToken);
    public ZgwResult<ZgwEmpty> RolDestroy(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.RolDestroyAsync(uuid,cancellationToken));
    /// <summary>
    /// Statuses have list, create and retrieve routes here, with no update or delete route in this
    /// class.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.StatusExpanded>>> StatusListAsync(Brateria.Zgw.Models.Zaken.StatusListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.StatusExpanded>>(HttpMethod.Get,"statussen",null,query,"status_list",cancellationToken);
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.StatusExpanded>> StatusList(Brateria.Zgw.Models.Zaken.StatusListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.StatusListAsync(query,cancellationToken));
    /// <summary>
    /// Status creation is typed to return StatusRequestbody, whereas the other create calls in this
    /// class return their plain stored model.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.StatusRequestbody>> StatusCreateAsync(Brateria.Zgw.Models.Zaken.StatusInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.StatusRequestbody>(HttpMethod.Post,"statussen",request,null,"status_create",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.StatusRequestbody> StatusCreate(Brateria.Zgw.Models.Zaken.StatusInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.StatusCreateAsync(request,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.StatusExpanded>> StatusRetrieveAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.StatusExpanded>(HttpMethod.Get,"statussen/" + ZgwApiClient.Segment(uuid),null,null,"status_retrieve",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.StatusExpanded> StatusRetrieve(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.StatusRetrieveAsync(uuid,cancellationToken));
    /// <summary>
    /// Links between a case and its documents get the full route set, all rooted at
    /// zaakinformatieobjecten: list, create, retrieve, update, partial update and delete.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakInformatieObjectExpanded>>> ZaakinformatieobjectListAsync(Brateria.Zgw.Models.Zaken.ZaakinformatieobjectListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakInformatieObjectExpanded>>(HttpMethod.Get,"zaakinformatieobjecten",null,query,"zaakinformatieobject_list",cancellationToken);
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakInformatieObjectExpanded>> ZaakinformatieobjectList(Brateria.Zgw.Models.Zaken.ZaakinformatieobjectListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakinformatieobjectListAsync(query,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakInformatieObject>> ZaakinformatieobjectCreateAsync(Brateria.Zgw.Models.Zaken.ZaakInformatieObjectInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakInformatieObject>(HttpMethod.Post,"zaakinformatieobjecten",request,null,"zaakinformatieobject_create",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakInformatieObject> ZaakinformatieobjectCreate(Brateria.Zgw.Models.Zaken.ZaakInformatieObjectInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakinformatieobjectCreateAsync(request,cancellationToken));
    /// <summary>
    /// Retrieve and list both use the expanded model, while create, update and partial update
    /// return the plain ZaakInformatieObject.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakInformatieObjectExpanded>> ZaakinformatieobjectRetrieveAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakInformatieObjectExpanded>(HttpMethod.Get,"zaakinformatieobjecten/" + ZgwApiClient.Segment(uuid),null,null,"zaakinformatieobject_retrieve",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakInformatieObjectExpanded> ZaakinformatieobjectRetrieve(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakinformatieobjectRetrieveAsync(uuid,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakInformatieObject>> ZaakinformatieobjectUpdateAsync(System.String uuid,Brateria.Zgw.Models.Zaken.ZaakInformatieObjectInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakInformatieObject>(HttpMethod.Put,"zaakinformatieobjecten/" + ZgwApiClient.Segment(uuid),request,null,"zaakinformatieobject_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakInformatieObject> ZaakinformatieobjectUpdate(System.String uuid,Brateria.Zgw.Models.Zaken.ZaakInformatieObjectInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakinformatieobjectUpdateAsync(uuid,request,cancellationToken));
    /// <summary>
    /// As with the other partial updates, only the wrapper's Content goes into the PATCH body.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakInformatieObject>> ZaakinformatieobjectPartialUpdateAsync(System.String uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedZaakInformatieObjectInput> request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakInformatieObject>(HttpMethod.Patch,"zaakinformatieobjecten/" + ZgwApiClient.Segment(uuid),request.Content,null,"zaakinformatieobject_partial_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakInformatieObject> ZaakinformatieobjectPartialUpdate(System.String uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedZaakInformatieObjectInput> request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakinformatieobjectPartialUpdateAsync(uuid,request,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<ZgwEmpty>> ZaakinformatieobjectDestroyAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwEmpty>(HttpMethod.Delete,"zaakinformatieobjecten/" + ZgwApiClient.Segment(uuid),null,null,"zaakinformatieobject_destroy",cancellationToken);
    public ZgwResult<ZgwEmpty> ZaakinformatieobjectDestroy(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakinformatieobjectDestroyAsync(uuid,cancellationToken));
    /// <summary>
    /// Case objects use the same full route set as the document links, rooted at zaakobjecten.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakObjectExpanded>>> ZaakobjectListAsync(Brateria.Zgw.Models.Zaken.ZaakobjectListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakObjectExpanded>>(HttpMethod.Get,"zaakobjecten",null,query,"zaakobject_list",cancellationToken);
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakObjectExpanded>> ZaakobjectList(Brateria.Zgw.Models.Zaken.ZaakobjectListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakobjectListAsync(query,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakObject>> ZaakobjectCreateAsync(Brateria.Zgw.Models.Zaken.ZaakObjectInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakObject>(HttpMethod.Post,"zaakobjecten",request,null,"zaakobject_create",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakObject> ZaakobjectCreate(Brateria.Zgw.Models.Zaken.ZaakObjectInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakobjectCreateAsync(request,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakObjectExpanded>> ZaakobjectRetrieveAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakObjectExpanded>(HttpMethod.Get,"zaakobjecten/" + ZgwApiClient.Segment(uuid),null,null,"zaakobject_retrieve",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakObjectExpanded> ZaakobjectRetrieve(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakobjectRetrieveAsync(uuid,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakObject>> ZaakobjectUpdateAsync(System.String uuid,Brateria.Zgw.Models.Zaken.ZaakObjectInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakObject>(HttpMethod.Put,"zaakobjecten/" + ZgwApiClient.Segment(uuid),request,null,"zaakobject_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakObject> ZaakobjectUpdate(System.String uuid,Brateria.Zgw.Models.Zaken.ZaakObjectInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakobjectUpdateAsync(uuid,request,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakObject>> ZaakobjectPartialUpdateAsync(System.String uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedZaakObjectInput> request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakObject>(HttpMethod.Patch,"zaakobjecten/" + ZgwApiClient.Segment(uuid),request.Content,null,"zaakobject_partial_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakObject> ZaakobjectPartialUpdate(System.String uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedZaakObjectInput> request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakobjectPartialUpdateAsync(uuid,request,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<ZgwEmpty>> ZaakobjectDestroyAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwEmpty>(HttpMethod.Delete,"zaakobjecten/" + ZgwApiClient.Segment(uuid),null,null,"zaakobject_destroy",cancellationToken);
    public ZgwResult<ZgwEmpty> ZaakobjectDestroy(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakobjectDestroyAsync(uuid,cancellationToken));
    /// <summary>
    /// Returns a single page. Following its Next link is left to the caller, since in this class
    /// only the private Collect loop used by GetDossierAsync walks pages.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakExpanded>>> ZaakListAsync(Brateria.Zgw.Models.Zaken.ZaakListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakExpanded>>(HttpMethod.Get,"zaken",null,query,"zaak_list",cancellationToken);
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakExpanded>> ZaakList(Brateria.Zgw.Models.Zaken.ZaakListQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakListAsync(query,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.Zaak>> ZaakCreateAsync(Brateria.Zgw.Models.Zaken.ZaakInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.Zaak>(HttpMethod.Post,"zaken",request,null,"zaak_create",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.Zaak> ZaakCreate(Brateria.Zgw.Models.Zaken.ZaakInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakCreateAsync(request,cancellationToken));
    /// <summary>
    /// Returns the expanded case model; GetDossierAsync depends on this model's Url property to
    /// filter the related lists.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakExpanded>> ZaakRetrieveAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakExpanded>(HttpMethod.Get,"zaken/" + ZgwApiClient.Segment(uuid),null,null,"zaak_retrieve",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakExpanded> ZaakRetrieve(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakRetrieveAsync(uuid,cancellationToken));
    /// <summary>
    /// Replaces the case with a full ZaakInput through PUT; the partial update below sends only the
    /// PATCH content.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.Zaak>> ZaakUpdateAsync(System.String uuid,Brateria.Zgw.Models.Zaken.ZaakInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.Zaak>(HttpMethod.Put,"zaken/" + ZgwApiClient.Segment(uuid),request,null,"zaak_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.Zaak> ZaakUpdate(System.String uuid,Brateria.Zgw.Models.Zaken.ZaakInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakUpdateAsync(uuid,request,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.Zaak>> ZaakPartialUpdateAsync(System.String uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedZaakInput> request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.Zaak>(HttpMethod.Patch,"zaken/" + ZgwApiClient.Segment(uuid),request.Content,null,"zaak_partial_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.Zaak> ZaakPartialUpdate(System.String uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedZaakInput> request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakPartialUpdateAsync(uuid,request,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<ZgwEmpty>> ZaakDestroyAsync(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwEmpty>(HttpMethod.Delete,"zaken/" + ZgwApiClient.Segment(uuid),null,null,"zaak_destroy",cancellationToken);
    public ZgwResult<ZgwEmpty> ZaakDestroy(System.String uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakDestroyAsync(uuid,cancellationToken));
    /// <summary>
    /// Audit entries are nested under a case, so the path is built from the case uuid and takes no
    /// query object. The response is still a page type with its own Next link.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.AuditTrail>>> AudittrailListAsync(System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.AuditTrail>>(HttpMethod.Get,"zaken/" + ZgwApiClient.Segment(zaak_uuid) + "/audittrail",null,null,"audittrail_list",cancellationToken);
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.AuditTrail>> AudittrailList(System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.AudittrailListAsync(zaak_uuid,cancellationToken));
    /// <summary>
    /// The entry uuid is the first parameter and the case uuid the second, the reverse of their
    /// order in the path, so swapping the arguments builds a different path. If Segment returns s1
    /// for the case and s2 for the entry, the path is zaken/s1/audittrail/s2.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.AuditTrail>> AudittrailRetrieveAsync(System.String uuid,System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.AuditTrail>(HttpMethod.Get,"zaken/" + ZgwApiClient.Segment(zaak_uuid) + "/audittrail/" + ZgwApiClient.Segment(uuid),null,null,"audittrail_retrieve",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.AuditTrail> AudittrailRetrieve(System.String uuid,System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.AudittrailRetrieveAsync(uuid,zaak_uuid,cancellationToken));
    /// <summary>
    /// Properties live under a case path and take no query object. That is why GetDossierAsync
    /// passes the case uuid here instead of the case URL it uses for the other lists.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakEigenschapExpanded>>> ZaakeigenschapListAsync(System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakEigenschapExpanded>>(HttpMethod.Get,"zaken/" + ZgwApiClient.Segment(zaak_uuid) + "/zaakeigenschappen",null,null,"zaakeigenschap_list",cancellationToken);
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakEigenschapExpanded>> ZaakeigenschapList(System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakeigenschapListAsync(zaak_uuid,cancellationToken));
    /// <summary>
    /// Creation posts to the nested collection of the given case, so the case is taken from the
    /// path built from zaak_uuid.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakEigenschap>> ZaakeigenschapCreateAsync(System.String zaak_uuid,Brateria.Zgw.Models.Zaken.ZaakEigenschapInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakEigenschap>(HttpMethod.Post,"zaken/" + ZgwApiClient.Segment(zaak_uuid) + "/zaakeigenschappen",request,null,"zaakeigenschap_create",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakEigenschap> ZaakeigenschapCreate(System.String zaak_uuid,Brateria.Zgw.Models.Zaken.ZaakEigenschapInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakeigenschapCreateAsync(zaak_uuid,request,cancellationToken));
    /// <summary>
    /// Each identifier goes through Segment separately before being joined with the fixed path
    /// pieces, entry uuid last.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakEigenschapExpanded>> ZaakeigenschapRetrieveAsync(System.String uuid,System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakEigenschapExpanded>(HttpMethod.Get,"zaken/" + ZgwApiClient.Segment(zaak_uuid) + "/zaakeigenschappen/" + ZgwApiClient.Segment(uuid),null,null,"zaakeigenschap_retrieve",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakEigenschapExpanded> ZaakeigenschapRetrieve(System.String uuid,System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakeigenschapRetrieveAsync(uuid,zaak_uuid,cancellationToken));
    /// <summary>
    /// Update, partial update and delete of a property all take both identifiers, entry uuid first
    /// and case uuid second, matching the retrieve call.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakEigenschap>> ZaakeigenschapUpdateAsync(System.String uuid,System.String zaak_uuid,Brateria.Zgw.Models.Zaken.ZaakEigenschapInput request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakEigenschap>(HttpMethod.Put,"zaken/" + ZgwApiClient.Segment(zaak_uuid) + "/zaakeigenschappen/" + ZgwApiClient.Segment(uuid),request,null,"zaakeigenschap_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakEigenschap> ZaakeigenschapUpdate(System.String uuid,System.String zaak_uuid,Brateria.Zgw.Models.Zaken.ZaakEigenschapInput request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakeigenschapUpdateAsync(uuid,zaak_uuid,request,cancellationToken));
    /// <summary>
    /// Only the wrapper's Content is sent as the PATCH body, as with the other partial updates.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<Brateria.Zgw.Models.Zaken.ZaakEigenschap>> ZaakeigenschapPartialUpdateAsync(System.String uuid,System.String zaak_uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedZaakEigenschapInput> request,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<Brateria.Zgw.Models.Zaken.ZaakEigenschap>(HttpMethod.Patch,"zaken/" + ZgwApiClient.Segment(zaak_uuid) + "/zaakeigenschappen/" + ZgwApiClient.Segment(uuid),request.Content,null,"zaakeigenschap_partial_update",cancellationToken);
    public ZgwResult<Brateria.Zgw.Models.Zaken.ZaakEigenschap> ZaakeigenschapPartialUpdate(System.String uuid,System.String zaak_uuid,ZgwPatch<Brateria.Zgw.Models.Zaken.PatchedZaakEigenschapInput> request,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakeigenschapPartialUpdateAsync(uuid,zaak_uuid,request,cancellationToken));
    public System.Threading.Tasks.Task<ZgwResult<ZgwEmpty>> ZaakeigenschapDestroyAsync(System.String uuid,System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwEmpty>(HttpMethod.Delete,"zaken/" + ZgwApiClient.Segment(zaak_uuid) + "/zaakeigenschappen/" + ZgwApiClient.Segment(uuid),null,null,"zaakeigenschap_destroy",cancellationToken);
    public ZgwResult<ZgwEmpty> ZaakeigenschapDestroy(System.String uuid,System.String zaak_uuid,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakeigenschapDestroyAsync(uuid,zaak_uuid,cancellationToken));
    /// <summary>
    /// Search posts a ZaakZoekInput body to zaken/_zoek and may also carry a query object, the only
    /// operation in this class that sends both. It returns the same page type as ZaakListAsync, so
    /// its results can be handled the same way.
    /// </summary>
    public System.Threading.Tasks.Task<ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakExpanded>>> ZaakZoekAsync(Brateria.Zgw.Models.Zaken.ZaakZoekInput request,Brateria.Zgw.Models.Zaken.ZaakZoekQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => Transport.SendAsync<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakExpanded>>(HttpMethod.Post,"zaken/_zoek",request,query,"zaak__zoek",cancellationToken);
    /// <summary>
    /// Synchronous twin of the search, passing the body, query and token on unchanged.
    /// </summary>
    public ZgwResult<ZgwPage<Brateria.Zgw.Models.Zaken.ZaakExpanded>> ZaakZoek(Brateria.Zgw.Models.Zaken.ZaakZoekInput request,Brateria.Zgw.Models.Zaken.ZaakZoekQuery? query = null,System.Threading.CancellationToken cancellationToken = default) => ZgwSync.Run(()=>this.ZaakZoekAsync(request,query,cancellationToken));
}
