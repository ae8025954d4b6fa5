/*
 * Provides a client for a document API on top of a shared transport. Downloads, multi-part
 * uploads, content replacement and metadata patches are built from several requests, and each
 * typed endpoint call also gets a blocking twin. TransferAsync serializes the metadata and locks
 * an existing document if one is given. It then creates or updates the document, checks the part
 * list the server returns and streams each part from one source stream in number order before
 * unlocking. Progress is tracked in an immutable DocumentTransferState that moves through Stage
 * strings. A failed step returns a result carrying the state reached so far, and cancellation of
 * the caller's token throws DocumentTransferCanceledException holding that state.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brateria.Zgw.Models.Documenten;

namespace Brateria.Zgw;

/// <summary>
/// The members above the constructor chain several calls, while the endpoint methods below each
/// wrap one request. The Stage values used across the transfers are Create, Lock, Update,
/// UpdateMetadata, UploadPart, Unlock and Complete, and every early return keeps whichever of these
/// was current.
/// </summary>
public sealed class DocumentenClient : ZgwApiClient
{
    /// <summary>
    /// Streams the document's content into destination and returns the number of bytes written. The
    /// caller owns destination: writing starts at its current position, and the method does not
    /// flush, rewind or dispose it.
    /// </summary>
    public Task<ZgwResult<long>> DownloadAsync(
        string uuid,
        Stream destination,
        DocumentDownloadQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        // These checks run before any request is sent, so a null or read-only destination throws
        // to the caller instead of becoming a failed result.
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
            throw new ArgumentException("Destination must be writable.", nameof(destination));

        // ExecuteAsync gets the method, path, query, operation id, a content factory, a response
        // handler, the token and a media type. The static lambda returning null fills the content
        // slot, so this GET sends no body.
        return Transport.ExecuteAsync(
            HttpMethod.Get,
            "enkelvoudiginformatieobjecten/" + Segment(uuid) + "/download",
            query,
            "enkelvoudiginformatieobject_download",
            static () => null,
            async (response, ct) =>
            {
                // The response stream is disposed when the handler returns; destination stays open
                // for the caller.
                using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // A 64 KiB copy buffer is allocated once per call and reused for every read.
                var buffer = new byte[65536];
                // total counts only bytes actually written, so an empty body yields 0.
                long total = 0;
                int read;
                // ReadAsync returns 0 only at the end of the body. A short read just takes another
                // turn of the loop.
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    // Only the bytes filled by this read are written. For example, a 70000-byte
                    // body is written as 65536 bytes and then 4464 bytes.
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    total += read;
                }
                // The sum of all writes becomes the Data of the successful result.
                return total;
            },
            cancellationToken,
            "application/octet-stream");
    }

    /// <summary>
    /// Blocking twin of DownloadAsync, run through ZgwSync.Run. Every other synchronous method in
    /// this class has the same shape and passes its arguments through unchanged.
    /// </summary>
    public ZgwResult<long> Download(
        string uuid,
        Stream destination,
        DocumentDownloadQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => DownloadAsync(uuid, destination, query, cancellationToken));

    /// <summary>
    /// Sends one file part as a multipart PUT with a lock field and a content field holding exactly
    /// length bytes from source's current position. url is used as given, without Segment, because
    /// TransferAsync passes in the part URL supplied by the server. Afterward the source is
    /// positioned just past the part, and the next part's read starts there.
    /// </summary>
    public Task<ZgwResult<BestandsDeelResponse>> UploadPartAsync(
        string url,
        string lockId,
        Stream source,
        long length,
        CancellationToken cancellationToken = default)
    {
        // Source checks come before the lock id check, so a null or unreadable source is reported
        // ahead of a blank lock id. Both checks throw rather than returning a result.
        ValidateSource(source, length);
        ArgumentException.ThrowIfNullOrWhiteSpace(lockId);
        // The content is built inside a factory lambda, and BoundedStreamContent reads from source
        // only when the transport writes the request body.
        return Transport.ExecuteAsync(
            HttpMethod.Put,
            url,
            null,
            "bestandsdeel_update",
            () => new MultipartFormDataContent
            {
                { new StringContent(lockId), "lock" },
                {
                    new BoundedStreamContent(source, length)
                    {
                        // Each part is typed as raw bytes. The file name part.bin is the same for
                        // every part, so the server tells parts apart only by their URL.
                        Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") },
                    },
                    "inhoud",
                    "part.bin"
                },
            },
            async (response, ct) =>
            {
                // The response stream is disposed as soon as the JSON has been read.
                using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // The body is parsed into BestandsDeelResponse with the shared ZgwJson.Options.
                // TransferAsync then checks its Voltooid flag to confirm the part.
                return await JsonSerializer.DeserializeAsync<BestandsDeelResponse>(stream, ZgwJson.Options, ct).ConfigureAwait(false);
            },
            cancellationToken,
            "application/json");
    }

    /// <summary>
    /// Blocking twin of UploadPartAsync.
    /// </summary>
    public ZgwResult<BestandsDeelResponse> UploadPart(
        string url,
        string lockId,
        Stream source,
        long length,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => UploadPartAsync(url, lockId, source, length, cancellationToken));

    /// <summary>
    /// Creates a new document and uploads its content. A null uuid makes TransferAsync take the
    /// POST path with no lock step first, so the document URL and lock come from the server's
    /// reply.
    /// </summary>
    public Task<ZgwResult<DocumentTransferState>> UploadAsync(
        EnkelvoudigInformatieObjectCreateLockRequestInput metadata,
        Stream source,
        long length,
        IProgress<DocumentTransferProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        TransferAsync(null, metadata, source, length, progress, cancellationToken);

    /// <summary>
    /// Blocking twin of UploadAsync.
    /// </summary>
    public ZgwResult<DocumentTransferState> Upload(
        EnkelvoudigInformatieObjectCreateLockRequestInput metadata,
        Stream source,
        long length,
        IProgress<DocumentTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => UploadAsync(metadata, source, length, progress, cancellationToken));

    /// <summary>
    /// Replaces the content of an existing document. The uuid goes through Segment here, so
    /// TransferAsync receives an already prepared path piece, locks the document first and uses
    /// PUT.
    /// </summary>
    public Task<ZgwResult<DocumentTransferState>> ReplaceContentAsync(
        string uuid,
        EnkelvoudigInformatieObjectWithLockRequestInput metadata,
        Stream source,
        long length,
        IProgress<DocumentTransferProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        TransferAsync(Segment(uuid), metadata, source, length, progress, cancellationToken);

    /// <summary>
    /// Blocking twin of ReplaceContentAsync.
    /// </summary>
    public ZgwResult<DocumentTransferState> ReplaceContent(
        string uuid,
        EnkelvoudigInformatieObjectWithLockRequestInput metadata,
        Stream source,
        long length,
        IProgress<DocumentTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ReplaceContentAsync(uuid, metadata, source, length, progress, cancellationToken));

    /// <summary>
    /// Opens a file and uploads all of it as a new document. The method awaits UploadAsync so the
    /// using keeps the FileStream open until the whole transfer, unlock included, has finished.
    /// </summary>
    public async Task<ZgwResult<DocumentTransferState>> UploadFileAsync(
        EnkelvoudigInformatieObjectCreateLockRequestInput metadata,
        string filePath,
        IProgress<DocumentTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Read access with FileShare.Read lets other readers in but refuses writers while the
        // upload runs. The 64 KiB buffer and sequential, asynchronous options suit one forward
        // pass over the file.
        using var source = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The length is taken from the freshly opened stream at position 0, so ValidateSource's
        // remaining-bytes check matches exactly. Any exception from opening the file propagates
        // before any request is made.
        return await UploadAsync(metadata, source, source.Length, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocking twin of UploadFileAsync.
    /// </summary>
    public ZgwResult<DocumentTransferState> UploadFile(
        EnkelvoudigInformatieObjectCreateLockRequestInput metadata,
        string filePath,
        IProgress<DocumentTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => UploadFileAsync(metadata, filePath, progress, cancellationToken));


    /// <summary>
    /// Changes only metadata by locking, sending a PATCH that carries the lock id, and unlocking.
    /// Stage moves from Lock to UpdateMetadata to Unlock to Complete, and the first failing call
    /// ends the method with its result.
    /// </summary>
    public async Task<ZgwResult<DocumentTransferState>> UpdateMetadataAsync(
        string uuid,
        ZgwPatch<PatchedEnkelvoudigInformatieObjectWithLockRequestInput> patch,
        CancellationToken cancellationToken = default)
    {
        // A null patch throws before any request is made.
        ArgumentNullException.ThrowIfNull(patch);
        // Content fields are refused because changing them needs the part upload flow in
        // TransferAsync. The check runs before the lock, so a wrong patch never leaves the
        // document locked.
        if (patch.Content.ContainsKey("inhoud") || patch.Content.ContainsKey("bestandsomvang"))
            throw new ArgumentException("Use ReplaceContent for file changes.", nameof(patch));

        // The same relative URL is used for the PATCH and, once resolved, as the document URL in
        // every returned state.
        var url = "enkelvoudiginformatieobjecten/" + Segment(uuid);
        // Because DocumentUrl is set from the start, a state returned from any step identifies the
        // document.
        var state = new DocumentTransferState { Stage = "Lock", DocumentUrl = Transport.Resolve(url).AbsoluteUri };
        // The try covers every network step, so cancellation can be reported together with the
        // state reached.
        try
        {
            // Locks the document through the endpoint method further down.
            var lockResult = await EnkelvoudiginformatieobjectLockAsync(uuid, cancellationToken).ConfigureAwait(false);
            // If locking fails, the state still has Stage Lock and no LockId, so there is nothing
            // to unlock.
            if (!lockResult.IsSuccess) return lockResult.Convert(state);
            // If the lock response has no data, LockId becomes null and the following check turns
            // that into an InvalidResponse result.
            state = state with { LockId = lockResult.Data?.Lock, Stage = "UpdateMetadata" };
            if (string.IsNullOrEmpty(state.LockId))
                return Invalid(state, "Lock response did not contain a lock ID.");

            // The patch content is deep-cloned so the caller's patch is not modified and can be
            // sent again. The clone is cast back to JsonObject so a field can be added.
            var content = (JsonObject)patch.Content.DeepClone();
            // The lock id is written into the copy and replaces any lock value the caller
            // supplied.
            content["lock"] = state.LockId;
            // PATCH to the document URL. The returned Versie is kept in the state.
            var updateResult = await Transport.SendAsync<EnkelvoudigInformatieObjectWithLock>(
                    HttpMethod.Patch,
                    url,
                    content,
                    null,
                    "enkelvoudiginformatieobject_partial_update",
                    cancellationToken)
                .ConfigureAwait(false);
            // If the PATCH fails, the lock stays held on the server. The returned state keeps
            // LockId with Stage UpdateMetadata, so the caller can still unlock.
            if (!updateResult.IsSuccess) return updateResult.Convert(state);
            // Data may be null, in which case Version is null.
            state = state with { Version = updateResult.Data?.Versie, Stage = "Unlock" };

            // Unlocks with the uuid and the lock id recorded in the state.
            var unlockResult = await EnkelvoudiginformatieobjectUnlockAsync(
                    uuid,
                    new UnlockEnkelvoudigInformatieObjectRequestInput { Lock = state.LockId },
                    cancellationToken)
                .ConfigureAwait(false);
            // Only a successful unlock clears LockId and marks the state Complete. A failed unlock
            // leaves Stage Unlock with the lock id still available.
            state = unlockResult.IsSuccess ? state with { Stage = "Complete", LockId = null } : state;
            // The overall result follows the unlock: a successful patch followed by a failed
            // unlock is still reported as a failure.
            return unlockResult.Convert(state);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this call's token is wrapped, together with the current state.
            // Any other OperationCanceledException passes through unchanged.
            throw new DocumentTransferCanceledException(state, cancellationToken);
        }
    }

    /// <summary>
    /// Blocking twin of UpdateMetadataAsync.
    /// </summary>
    public ZgwResult<DocumentTransferState> UpdateMetadata(
        string uuid,
        ZgwPatch<PatchedEnkelvoudigInformatieObjectWithLockRequestInput> patch,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => UpdateMetadataAsync(uuid, patch, cancellationToken));

    /// <summary>
    /// Shared engine for UploadAsync and ReplaceContentAsync. A null uuid means create (POST, no
    /// lock); otherwise uuid is already Segment-ed and the document is locked before a PUT. After
    /// the request, the part list is checked, each part is uploaded in order and the document is
    /// unlocked.
    /// </summary>
    private async Task<ZgwResult<DocumentTransferState>> TransferAsync(
        string? uuid,
        object? metadata,
        Stream source,
        long length,
        IProgress<DocumentTransferProgress>? progress,
        CancellationToken ct)
    {
        // This check and the one below sit outside the try, so they throw to the caller on both
        // paths, even when DocumentUrl is already known.
        ArgumentNullException.ThrowIfNull(metadata);
        ValidateSource(source, length);
        // The metadata is serialized with the shared options and taken as a JsonObject so fields
        // can be added. AsObject throws if the metadata does not serialize to a JSON object.
        var content = JsonSerializer.SerializeToNode(metadata, ZgwJson.Options)!.AsObject();
        // With inhoud set to null and bestandsomvang set to the length, the content is not sent
        // inline. The server replies with Bestandsdelen, the part list uploaded below.
        content["inhoud"] = null;
        content["bestandsomvang"] = length;
        // For create this is the collection path; for replace it is the item path built from the
        // Segment-ed uuid.
        var relative = "enkelvoudiginformatieobjecten" + (uuid is null ? "" : "/" + uuid);
        // Create starts with no known URL. Replace starts at Stage Lock with the resolved document
        // URL.
        var state = new DocumentTransferState
        {
            Stage = uuid is null ? "Create" : "Lock",
            DocumentUrl = uuid is null ? null : Transport.Resolve(relative).AbsoluteUri,
        };
        try
        {
            // Only replacement locks first; on the create path the server's reply supplies the
            // lock.
            if (uuid is not null)
            {
                var lockResult = await EnkelvoudiginformatieobjectLockAsync(uuid, ct).ConfigureAwait(false);
                // If locking fails, the result carries Stage Lock and no LockId.
                if (!lockResult.IsSuccess) return lockResult.Convert(state);
                // A null lock response leaves LockId null, which the next line turns into
                // InvalidResponse.
                state = state with { LockId = lockResult.Data?.Lock, Stage = "Update" };
                if (string.IsNullOrEmpty(state.LockId)) return Invalid(state, "Lock response did not contain a lock ID.");
                // The lock id is put into the PUT body, which is not sent until after the lock
                // succeeds.
                content["lock"] = state.LockId;
            }

            // Create and update both expect EnkelvoudigInformatieObjectCreateLock. Only the method
            // and the operation id differ between them.
            var createResult = await Transport.SendAsync<EnkelvoudigInformatieObjectCreateLock>(
                uuid is null ? HttpMethod.Post : HttpMethod.Put,
                relative,
                content,
                null,
                uuid is null ? "enkelvoudiginformatieobject_create" : "enkelvoudiginformatieobject_update",
                ct).ConfigureAwait(false);
            // On failure the result carries the current stage. On the replace path LockId is still
            // set, so the document remains locked.
            if (!createResult.IsSuccess) return createResult.Convert(state);
            var data = createResult.Data;
            // Values from the response take priority, and values already known fill the gaps. A
            // missing part list becomes an empty one.
            state = state with
            {
                DocumentUrl = data?.Url ?? state.DocumentUrl,
                LockId = data?.Lock ?? state.LockId,
                Version = data?.Versie,
                Parts = data?.Bestandsdelen ?? [],
                Stage = "UploadPart",
            };
            // A document URL is required because the unlock URL is built from it.
            if (string.IsNullOrEmpty(state.DocumentUrl)) return Invalid(state, "Document response did not contain a URL.");
            // The resolved value is discarded, so this runs only for its checks. Any
            // ArgumentException it throws is turned into an InvalidResponse result by the catch
            // below, since DocumentUrl is set by now.
            Transport.Resolve(state.DocumentUrl);
            // Parts are sorted by number, so the server's order does not matter. The loop below
            // then requires the numbers to be exactly 1 to n.
            var parts = state.Parts.OrderBy(p => p.Volgnummer).ToArray();
            // An empty upload with no parts, no lock flag and no lock id is already finished, so
            // it completes without an unlock. If any of these conditions fails, for example a
            // zero-length upload that comes back locked, control falls through to the unlock.
            if (length == 0 && parts.Length == 0 && data?.Locked != true && string.IsNullOrEmpty(state.LockId))
                return createResult.Convert(state with { Stage = "Complete" });
            // Every other case needs a lock id, both for the part uploads and for the unlock.
            if (string.IsNullOrEmpty(state.LockId)) return Invalid(state, "Multipart response did not contain a lock ID.");

            // Running total of part sizes checked so far.
            long expected = 0;
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // The part at index i must be numbered i + 1, so gaps and duplicates fail: numbers
                // 1, 2, 2 fail at the third part because 2 is not 3. Sizes must be positive, so
                // null or 0 is rejected, and every part needs a URL.
                if (part.Volgnummer != i + 1 || part.Omvang is not > 0 || string.IsNullOrEmpty(part.Url))
                    return Invalid(state, "Invalid part sequence, size or URL.");
                // Each part URL is checked before any byte is sent, so an unusable URL ends the
                // transfer with nothing uploaded.
                Transport.Resolve(part.Url);
                // The size is compared with what remains rather than added first, which avoids
                // overflow on huge values. With a length of 10 and sizes 4, 4, 4, the third part
                // fails because 4 > 10 - 8 = 2.
                if (part.Omvang > length - expected) return Invalid(state, "Part sizes exceed the source length.");
                // Omvang cannot be null here, since the check above excluded it.
                expected += part.Omvang.Value;
            }
            // The sizes must add up to the length exactly. Sizes 4, 4 against a length of 10 stop
            // at 8 and fail, and zero parts pass only when the length is 0.
            if (expected != length) return Invalid(state, "Part sizes do not match the source length.");

            // Parts are sent one at a time in number order. Each reads the next Omvang bytes of
            // the single source stream, so part order and stream order must match.
            foreach (var part in parts)
            {
                // Progress is reported before each part, so ConfirmedBytes counts only the parts
                // finished earlier.
                Report(progress, state, part.Volgnummer);
                // Url and Omvang cannot be null here, and LockId is non-empty, because of the
                // checks above.
                var partResult = await UploadPartAsync(part.Url!, state.LockId, source, part.Omvang!.Value, ct).ConfigureAwait(false);
                // A failed part stops the transfer. The state lists the parts already confirmed,
                // and the source has moved past whatever bytes were read.
                if (!partResult.IsSuccess) return partResult.Convert(state);
                // A successful HTTP reply is not enough on its own; the server must also mark the
                // part Voltooid.
                if (partResult.Data?.Voltooid != true)
                    return Invalid(state, "Server did not confirm completion of the file part.");
                // Each confirmed part adds its size to ConfirmedBytes and appends its number to a
                // new CompletedParts array. For example, sizes 4 and 6 give 4 and then 10.
                state = state with
                {
                    ConfirmedBytes = state.ConfirmedBytes + part.Omvang.Value,
                    CompletedParts = [.. state.CompletedParts, part.Volgnummer!.Value],
                };
            }
            // The Unlock stage is set and reported before the request, so observers see it even if
            // the request hangs or fails.
            state = state with { Stage = "Unlock" };
            Report(progress, state, null);
            // The unlock URL comes from DocumentUrl because the create path has no uuid. A
            // trailing slash is trimmed first so that exactly one slash appears before unlock.
            var unlockResult = await Transport.SendAsync<ZgwEmpty>(
                HttpMethod.Post,
                state.DocumentUrl.TrimEnd('/') + "/unlock",
                new UnlockEnkelvoudigInformatieObjectRequestInput { Lock = state.LockId },
                null,
                "enkelvoudiginformatieobject_unlock",
                ct).ConfigureAwait(false);
            // Only a successful unlock clears LockId and marks the state Complete.
            if (unlockResult.IsSuccess) state = state with { Stage = "Complete", LockId = null };
            // The second report shows the final stage: Complete, or still Unlock if the request
            // failed.
            Report(progress, state, null);
            // The overall result follows the unlock, even after all parts were uploaded.
            return unlockResult.Convert(state);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of ct is wrapped, together with the stage, confirmed bytes and
            // lock id reached. Other OperationCanceledExceptions propagate unchanged.
            throw new DocumentTransferCanceledException(state, ct);
        }
        catch (ArgumentException ex) when (state.DocumentUrl is not null)
        {
            // Once a document URL is known, any ArgumentException becomes an InvalidResponse
            // result carrying its message. Before that point, such as on the create path before
            // the server replies, it propagates to the caller.
            return Invalid(state, ex.Message);
        }
    }

    /// <summary>
    /// Builds a failure with code InvalidResponse and the given detail, then converts it to carry
    /// the state. It is used when a reply arrived but cannot be acted on.
    /// </summary>
    private static ZgwResult<DocumentTransferState> Invalid(DocumentTransferState state, string detail) =>
        ZgwResult<DocumentTransferState>.Failure("InvalidResponse", detail).Convert(state);

    /// <summary>
    /// part is the part number about to be sent, or null for the unlock reports.
    /// </summary>
    private static void Report(IProgress<DocumentTransferProgress>? progress, DocumentTransferState state, long? part)
    {
        // A null progress does nothing. Any exception thrown by the callback is swallowed, so
        // reporting can never end a transfer.
        try { progress?.Report(new DocumentTransferProgress(state.Stage, state.DocumentUrl, state.ConfirmedBytes, part)); }
        catch { }
    }

    /// <summary>
    /// Shared input checks for UploadPartAsync and TransferAsync. They throw instead of returning
    /// results.
    /// </summary>
    private static void ValidateSource(Stream source, long length)
    {
        ArgumentNullException.ThrowIfNull(source);
        // An unreadable source is refused before any request is made.
        if (!source.CanRead) throw new ArgumentException("Source must be readable.", nameof(source));
        // A negative length always fails. A seekable stream must also have at least length bytes
        // left, so Length 100 at Position 30 with length 80 throws because only 70 remain.
        // Non-seekable streams are not measured here, and BoundedStreamContent catches a shortfall
        // while sending.
        if (length < 0 || (source.CanSeek && source.Length - source.Position < length))
            throw new ArgumentOutOfRangeException(nameof(length));
    }

    /// <summary>
    /// Request body that sends exactly length bytes from source's current position and leaves the
    /// rest of the stream unread. It does not dispose source.
    /// </summary>
    private sealed class BoundedStreamContent(Stream source, long length) : HttpContent
    {
        /// <summary>
        /// Reporting the length up front lets the request carry a Content-Length header.
        /// </summary>
        protected override bool TryComputeLength(out long value)
        {
            // The value is the part size passed in, not the stream's own length.
            value = length;
            return true;
        }

        /// <summary>
        /// The overload without a token delegates with CancellationToken.None.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// Copies the part into the request stream in chunks until length bytes have gone out.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            // A fresh 64 KiB buffer is allocated each time the body is written.
            var buffer = new byte[65536];
            // remaining counts down from the part size to 0.
            for (var remaining = length; remaining > 0;)
            {
                // Each read asks for at most the remaining bytes, so it never consumes the next
                // part's data, and the int cast cannot overflow because the value is at most
                // 65536. A 150000-byte part is read as 65536, 65536 and then 18928 bytes.
                var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken).ConfigureAwait(false);
                // If the source ends early, an IOException is thrown rather than sending a shorter
                // body than the declared length.
                if (read == 0) throw new IOException("Source ended before the complete file part could be uploaded.");
                // Only the bytes just read are written.
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                remaining -= read;
            }
        }
    }

    /// <summary>
    /// Internal, so instances are created elsewhere in the assembly. The transport passed to the
    /// base class becomes the Transport used by every method here.
    /// </summary>
    internal DocumentenClient(ZgwTransport transport) : base(transport) { }

    /// <summary>
    /// GET /enkelvoudiginformatieobjecten
    ///
    /// Een lijst van EnkelvoudigeInformatieobjecten.
    /// </summary>
    public Task<ZgwResult<ZgwPage<EnkelvoudigInformatieObjectExpanded>>> EnkelvoudiginformatieobjectListAsync(
        EnkelvoudiginformatieobjectListQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<EnkelvoudigInformatieObjectExpanded>>(
            HttpMethod.Get,
            $"enkelvoudiginformatieobjecten",
            null,
            query,
            "enkelvoudiginformatieobject_list",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectListAsync(EnkelvoudiginformatieobjectListQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwPage<EnkelvoudigInformatieObjectExpanded>> EnkelvoudiginformatieobjectList(
        EnkelvoudiginformatieobjectListQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectListAsync(query, cancellationToken));

    /// <summary>
    /// POST /enkelvoudiginformatieobjecten
    ///
    /// Maak een ENKELVOUDIGINFORMATIEOBJECT aan en zet de interne staus op in_bewerking.
    /// Het formaat van de bestandsdelen wordt gespecificeerd in het Documentformaat en de 
    /// maximale bestandsdeelgrootte staat gedocumenteerd in 
    /// <a href="/documentupload/">/documentupload/</a>.
    /// </summary>
    public Task<ZgwResult<EnkelvoudigInformatieObjectCreateLock>> EnkelvoudiginformatieobjectCreateAsync(
        EnkelvoudigInformatieObjectCreateLockRequestInput request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<EnkelvoudigInformatieObjectCreateLock>(
            HttpMethod.Post,
            $"enkelvoudiginformatieobjecten",
            request,
            null,
            "enkelvoudiginformatieobject_create",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectCreateAsync(EnkelvoudigInformatieObjectCreateLockRequestInput, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<EnkelvoudigInformatieObjectCreateLock> EnkelvoudiginformatieobjectCreate(
        EnkelvoudigInformatieObjectCreateLockRequestInput request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectCreateAsync(request, cancellationToken));

    /// <summary>
    /// GET /enkelvoudiginformatieobjecten/{enkelvoudiginformatieobject_uuid}/audittrail
    ///
    /// De audit trail van een specifiek ENKELVOUDIGINFORMATIEOBJECT
    /// </summary>
    public Task<ZgwResult<ZgwPage<AuditTrail>>> AudittrailListAsync(
        string enkelvoudiginformatieobject_uuid,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<AuditTrail>>(
            HttpMethod.Get,
            $"enkelvoudiginformatieobjecten/" + Segment(enkelvoudiginformatieobject_uuid) + $"/audittrail",
            null,
            null,
            "audittrail_list",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="AudittrailListAsync(string, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwPage<AuditTrail>> AudittrailList(
        string enkelvoudiginformatieobject_uuid,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => AudittrailListAsync(enkelvoudiginformatieobject_uuid, cancellationToken));

    /// <summary>
    /// GET /enkelvoudiginformatieobjecten/{enkelvoudiginformatieobject_uuid}/audittrail/{uuid}
    ///
    /// De status van de audit trail weergeven.
    /// </summary>
    public Task<ZgwResult<AuditTrail>> AudittrailRetrieveAsync(
        string uuid,
        string enkelvoudiginformatieobject_uuid,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<AuditTrail>(
            HttpMethod.Get,
            $"enkelvoudiginformatieobjecten/" + Segment(enkelvoudiginformatieobject_uuid) + $"/audittrail/" + Segment(uuid),
            null,
            null,
            "audittrail_retrieve",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="AudittrailRetrieveAsync(string, string, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<AuditTrail> AudittrailRetrieve(
        string uuid,
        string enkelvoudiginformatieobject_uuid,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => AudittrailRetrieveAsync(uuid, enkelvoudiginformatieobject_uuid, cancellationToken));

    /// <summary>
    /// GET /enkelvoudiginformatieobjecten/{uuid}
    ///
    /// </summary>
    public Task<ZgwResult<EnkelvoudigInformatieObjectExpanded>> EnkelvoudiginformatieobjectRetrieveAsync(
        string uuid,
        EnkelvoudiginformatieobjectRetrieveQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<EnkelvoudigInformatieObjectExpanded>(
            HttpMethod.Get,
            $"enkelvoudiginformatieobjecten/" + Segment(uuid),
            null,
            query,
            "enkelvoudiginformatieobject_retrieve",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectRetrieveAsync(string, EnkelvoudiginformatieobjectRetrieveQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<EnkelvoudigInformatieObjectExpanded> EnkelvoudiginformatieobjectRetrieve(
        string uuid,
        EnkelvoudiginformatieobjectRetrieveQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectRetrieveAsync(uuid, query, cancellationToken));

    /// <summary>
    /// PUT /enkelvoudiginformatieobjecten/{uuid}
    ///
    /// Werk alle modificeerbare eigenschappen van het EIO op basis van UUID
    /// </summary>
    public Task<ZgwResult<EnkelvoudigInformatieObjectWithLock>> EnkelvoudiginformatieobjectUpdateAsync(
        string uuid,
        EnkelvoudigInformatieObjectWithLockRequestInput request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<EnkelvoudigInformatieObjectWithLock>(
            HttpMethod.Put,
            $"enkelvoudiginformatieobjecten/" + Segment(uuid),
            request,
            null,
            "enkelvoudiginformatieobject_update",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectUpdateAsync(string, EnkelvoudigInformatieObjectWithLockRequestInput, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<EnkelvoudigInformatieObjectWithLock> EnkelvoudiginformatieobjectUpdate(
        string uuid,
        EnkelvoudigInformatieObjectWithLockRequestInput request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectUpdateAsync(uuid, request, cancellationToken));

    /// <summary>
    /// PATCH /enkelvoudiginformatieobjecten/{uuid}
    ///
    /// Werk alle modificeerbare eigenschappen van het EIO op basis van UUID.
    /// </summary>
    public Task<ZgwResult<EnkelvoudigInformatieObjectWithLock>> EnkelvoudiginformatieobjectPartialUpdateAsync(
        string uuid,
        ZgwPatch<PatchedEnkelvoudigInformatieObjectWithLockRequestInput> request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<EnkelvoudigInformatieObjectWithLock>(
            HttpMethod.Patch,
            $"enkelvoudiginformatieobjecten/" + Segment(uuid),
            request.Content,
            null,
            "enkelvoudiginformatieobject_partial_update",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectPartialUpdateAsync(string, ZgwPatch{PatchedEnkelvoudigInformatieObjectWithLockRequestInput}, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<EnkelvoudigInformatieObjectWithLock> EnkelvoudiginformatieobjectPartialUpdate(
        string uuid,
        ZgwPatch<PatchedEnkelvoudigInformatieObjectWithLockRequestInput> request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectPartialUpdateAsync(uuid, request, cancellationToken));

    /// <summary>
    /// DELETE /enkelvoudiginformatieobjecten/{uuid}
    ///
    /// Verwijder alle EIOs op basis van UUID.
    /// </summary>
    public Task<ZgwResult<ZgwEmpty>> EnkelvoudiginformatieobjectDestroyAsync(
        string uuid,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwEmpty>(
            HttpMethod.Delete,
            $"enkelvoudiginformatieobjecten/" + Segment(uuid),
            null,
            null,
            "enkelvoudiginformatieobject_destroy",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectDestroyAsync(string, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwEmpty> EnkelvoudiginformatieobjectDestroy(
        string uuid,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectDestroyAsync(uuid, cancellationToken));

    /// <summary>
    /// POST /enkelvoudiginformatieobjecten/{uuid}/lock
    ///
    /// Zet het attribuut 'locked' op True. Retourneer de lock-identifier (UUID).
    /// Een gelockt EIO mag niet worden gewijzigd of verwijderd.
    /// </summary>
    public Task<ZgwResult<LockEnkelvoudigInformatieObject>> EnkelvoudiginformatieobjectLockAsync(
        string uuid,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<LockEnkelvoudigInformatieObject>(
            HttpMethod.Post,
            $"enkelvoudiginformatieobjecten/" + Segment(uuid) + $"/lock",
            null,
            null,
            "enkelvoudiginformatieobject_lock",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectLockAsync(string, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<LockEnkelvoudigInformatieObject> EnkelvoudiginformatieobjectLock(
        string uuid,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectLockAsync(uuid, cancellationToken));

    /// <summary>
    /// POST /enkelvoudiginformatieobjecten/{uuid}/unlock
    ///
    /// Zet het attribuut 'locked' op False.
    /// Een gelockt EIO mag niet worden gewijzigd of verwijderd.
    /// </summary>
    public Task<ZgwResult<ZgwEmpty>> EnkelvoudiginformatieobjectUnlockAsync(
        string uuid,
        UnlockEnkelvoudigInformatieObjectRequestInput request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwEmpty>(
            HttpMethod.Post,
            $"enkelvoudiginformatieobjecten/" + Segment(uuid) + $"/unlock",
            request,
            null,
            "enkelvoudiginformatieobject_unlock",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectUnlockAsync(string, UnlockEnkelvoudigInformatieObjectRequestInput, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwEmpty> EnkelvoudiginformatieobjectUnlock(
        string uuid,
        UnlockEnkelvoudigInformatieObjectRequestInput request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectUnlockAsync(uuid, request, cancellationToken));

    /// <summary>
    /// POST /enkelvoudiginformatieobjecten/_zoek
    ///
    /// Zoek (lijst) EnkelvoudigInformatieObject resources.
    /// </summary>
    public Task<ZgwResult<ZgwPage<EnkelvoudigInformatieObjectExpanded>>> EnkelvoudiginformatieobjectZoekAsync(
        EIOZoekRequestInput request,
        EnkelvoudiginformatieobjectZoekQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<EnkelvoudigInformatieObjectExpanded>>(
            HttpMethod.Post,
            $"enkelvoudiginformatieobjecten/_zoek",
            request,
            query,
            "enkelvoudiginformatieobject__zoek",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="EnkelvoudiginformatieobjectZoekAsync(EIOZoekRequestInput, EnkelvoudiginformatieobjectZoekQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwPage<EnkelvoudigInformatieObjectExpanded>> EnkelvoudiginformatieobjectZoek(
        EIOZoekRequestInput request,
        EnkelvoudiginformatieobjectZoekQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EnkelvoudiginformatieobjectZoekAsync(request, query, cancellationToken));

    /// <summary>
    /// GET /gebruiksrechten
    ///
    /// Een lijst van gebruiksrechten die aan een of meerdere EIOs zijn gekoppeld
    /// </summary>
    public Task<ZgwResult<ZgwPage<GebruiksrechtenExpanded>>> GebruiksrechtenListAsync(
        GebruiksrechtenListQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<GebruiksrechtenExpanded>>(
            HttpMethod.Get,
            $"gebruiksrechten",
            null,
            query,
            "gebruiksrechten_list",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="GebruiksrechtenListAsync(GebruiksrechtenListQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwPage<GebruiksrechtenExpanded>> GebruiksrechtenList(
        GebruiksrechtenListQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => GebruiksrechtenListAsync(query, cancellationToken));

    /// <summary>
    /// POST /gebruiksrechten
    ///
    /// Maak een GEBRUIKSRECHTEN aan.
    /// </summary>
    public Task<ZgwResult<Gebruiksrechten>> GebruiksrechtenCreateAsync(
        GebruiksrechtenRequestInput request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<Gebruiksrechten>(
            HttpMethod.Post,
            $"gebruiksrechten",
            request,
            null,
            "gebruiksrechten_create",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="GebruiksrechtenCreateAsync(GebruiksrechtenRequestInput, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<Gebruiksrechten> GebruiksrechtenCreate(
        GebruiksrechtenRequestInput request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => GebruiksrechtenCreateAsync(request, cancellationToken));

    /// <summary>
    /// GET /gebruiksrechten/{uuid}
    ///
    /// De status van het gebruiksrechten weergeven.
    /// </summary>
    public Task<ZgwResult<GebruiksrechtenExpanded>> GebruiksrechtenRetrieveAsync(
        string uuid,
        GebruiksrechtenRetrieveQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<GebruiksrechtenExpanded>(
            HttpMethod.Get,
            $"gebruiksrechten/" + Segment(uuid),
            null,
            query,
            "gebruiksrechten_retrieve",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="GebruiksrechtenRetrieveAsync(string, GebruiksrechtenRetrieveQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<GebruiksrechtenExpanded> GebruiksrechtenRetrieve(
        string uuid,
        GebruiksrechtenRetrieveQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => GebruiksrechtenRetrieveAsync(uuid, query, cancellationToken));

    /// <summary>
    /// PUT /gebruiksrechten/{uuid}
    ///
    /// 
    /// Werk alle modificeerbare eigenschappen van het GEBRUIKSRECHTEN op basis van UUID.
    ///         
    /// </summary>
    public Task<ZgwResult<Gebruiksrechten>> GebruiksrechtenUpdateAsync(
        string uuid,
        GebruiksrechtenRequestInput request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<Gebruiksrechten>(
            HttpMethod.Put,
            $"gebruiksrechten/" + Segment(uuid),
            request,
            null,
            "gebruiksrechten_update",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="GebruiksrechtenUpdateAsync(string, GebruiksrechtenRequestInput, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<Gebruiksrechten> GebruiksrechtenUpdate(
        string uuid,
        GebruiksrechtenRequestInput request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => GebruiksrechtenUpdateAsync(uuid, request, cancellationToken));

    /// <summary>
    /// PATCH /gebruiksrechten/{uuid}
    ///
    /// Werk alle modificeerbare eigenschappen van het GEBRUIKSRECHTEN op basis van UUID.
    /// </summary>
    public Task<ZgwResult<Gebruiksrechten>> GebruiksrechtenPartialUpdateAsync(
        string uuid,
        ZgwPatch<PatchedGebruiksrechtenRequestInput> request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<Gebruiksrechten>(
            HttpMethod.Patch,
            $"gebruiksrechten/" + Segment(uuid),
            request.Content,
            null,
            "gebruiksrechten_partial_update",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="GebruiksrechtenPartialUpdateAsync(string, ZgwPatch{PatchedGebruiksrechtenRequestInput}, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<Gebruiksrechten> GebruiksrechtenPartialUpdate(
        string uuid,
        ZgwPatch<PatchedGebruiksrechtenRequestInput> request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => GebruiksrechtenPartialUpdateAsync(uuid, request, cancellationToken));

    /// <summary>
    /// DELETE /gebruiksrechten/{uuid}
    ///
    /// Verwijder alle GEBRUIKSRECHTEN op basis van UUID.
    /// </summary>
    public Task<ZgwResult<ZgwEmpty>> GebruiksrechtenDestroyAsync(
        string uuid,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwEmpty>(
            HttpMethod.Delete,
            $"gebruiksrechten/" + Segment(uuid),
            null,
            null,
            "gebruiksrechten_destroy",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="GebruiksrechtenDestroyAsync(string, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwEmpty> GebruiksrechtenDestroy(
        string uuid,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => GebruiksrechtenDestroyAsync(uuid, cancellationToken));

    /// <summary>
    /// GET /objectinformatieobjecten
    ///
    /// Returns a list of OBJECT-ENKELVOUDIGINFORMATIEOBJECT relations.
    /// </summary>
    public Task<ZgwResult<ZgwPage<ObjectInformatieObjectExpanded>>> ObjectinformatieobjectListAsync(
        ObjectinformatieobjectListQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ObjectInformatieObjectExpanded>>(
            HttpMethod.Get,
            $"objectinformatieobjecten",
            null,
            query,
            "objectinformatieobject_list",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="ObjectinformatieobjectListAsync(ObjectinformatieobjectListQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwPage<ObjectInformatieObjectExpanded>> ObjectinformatieobjectList(
        ObjectinformatieobjectListQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectinformatieobjectListAsync(query, cancellationToken));

    /// <summary>
    /// POST /objectinformatieobjecten
    ///
    /// Create a OBJECT-ENKELVOUDIGINFORMATIEOBJECT relation.
    /// </summary>
    public Task<ZgwResult<ObjectInformatieObject>> ObjectinformatieobjectCreateAsync(
        ObjectInformatieObjectRequestInput request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ObjectInformatieObject>(
            HttpMethod.Post,
            $"objectinformatieobjecten",
            request,
            null,
            "objectinformatieobject_create",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="ObjectinformatieobjectCreateAsync(ObjectInformatieObjectRequestInput, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ObjectInformatieObject> ObjectinformatieobjectCreate(
        ObjectInformatieObjectRequestInput request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectinformatieobjectCreateAsync(request, cancellationToken));

    /// <summary>
    /// GET /objectinformatieobjecten/{uuid}
    ///
    /// Returns an OBJECT-ENKELVOUDIGINFORMATIEOBJECT instance.
    /// </summary>
    public Task<ZgwResult<ObjectInformatieObjectExpanded>> ObjectinformatieobjectRetrieveAsync(
        string uuid,
        ObjectinformatieobjectRetrieveQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ObjectInformatieObjectExpanded>(
            HttpMethod.Get,
            $"objectinformatieobjecten/" + Segment(uuid),
            null,
            query,
            "objectinformatieobject_retrieve",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="ObjectinformatieobjectRetrieveAsync(string, ObjectinformatieobjectRetrieveQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ObjectInformatieObjectExpanded> ObjectinformatieobjectRetrieve(
        string uuid,
        ObjectinformatieobjectRetrieveQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectinformatieobjectRetrieveAsync(uuid, query, cancellationToken));

    /// <summary>
    /// DELETE /objectinformatieobjecten/{uuid}
    ///
    /// Remove an OBJECT-ENKELVOUDIGINFORMATIEOBJECT relation.
    /// </summary>
    public Task<ZgwResult<ZgwEmpty>> ObjectinformatieobjectDestroyAsync(
        string uuid,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwEmpty>(
            HttpMethod.Delete,
            $"objectinformatieobjecten/" + Segment(uuid),
            null,
            null,
            "objectinformatieobject_destroy",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="ObjectinformatieobjectDestroyAsync(string, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwEmpty> ObjectinformatieobjectDestroy(
        string uuid,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectinformatieobjectDestroyAsync(uuid, cancellationToken));

    /// <summary>
    /// GET /verzendingen
    /// </summary>
    public Task<ZgwResult<ZgwPage<VerzendingExpanded>>> VerzendingListAsync(
        VerzendingListQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<VerzendingExpanded>>(
            HttpMethod.Get,
            $"verzendingen",
            null,
            query,
            "verzending_list",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="VerzendingListAsync(VerzendingListQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwPage<VerzendingExpanded>> VerzendingList(
        VerzendingListQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => VerzendingListAsync(query, cancellationToken));

    /// <summary>
    /// POST /verzendingen
    /// </summary>
    public Task<ZgwResult<Verzending>> VerzendingCreateAsync(
        VerzendingRequestInput request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<Verzending>(
            HttpMethod.Post,
            $"verzendingen",
            request,
            null,
            "verzending_create",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="VerzendingCreateAsync(VerzendingRequestInput, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<Verzending> VerzendingCreate(
        VerzendingRequestInput request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => VerzendingCreateAsync(request, cancellationToken));

    /// <summary>
    /// GET /verzendingen/{uuid}
    /// </summary>
    public Task<ZgwResult<VerzendingExpanded>> VerzendingRetrieveAsync(
        string uuid,
        VerzendingRetrieveQuery? query = null,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<VerzendingExpanded>(
            HttpMethod.Get,
            $"verzendingen/" + Segment(uuid),
            null,
            query,
            "verzending_retrieve",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="VerzendingRetrieveAsync(string, VerzendingRetrieveQuery?, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<VerzendingExpanded> VerzendingRetrieve(
        string uuid,
        VerzendingRetrieveQuery? query = null,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => VerzendingRetrieveAsync(uuid, query, cancellationToken));

    /// <summary>
    /// PUT /verzendingen/{uuid}
    /// </summary>
    public Task<ZgwResult<Verzending>> VerzendingUpdateAsync(
        string uuid,
        VerzendingRequestInput request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<Verzending>(
            HttpMethod.Put,
            $"verzendingen/" + Segment(uuid),
            request,
            null,
            "verzending_update",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="VerzendingUpdateAsync(string, VerzendingRequestInput, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<Verzending> VerzendingUpdate(
        string uuid,
        VerzendingRequestInput request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => VerzendingUpdateAsync(uuid, request, cancellationToken));

    /// <summary>
    /// PATCH /verzendingen/{uuid}
    /// </summary>
    public Task<ZgwResult<Verzending>> VerzendingPartialUpdateAsync(
        string uuid,
        ZgwPatch<PatchedVerzendingRequestInput> request,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<Verzending>(
            HttpMethod.Patch,
            $"verzendingen/" + Segment(uuid),
            request.Content,
            null,
            "verzending_partial_update",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="VerzendingPartialUpdateAsync(string, ZgwPatch{PatchedVerzendingRequestInput}, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<Verzending> VerzendingPartialUpdate(
        string uuid,
        ZgwPatch<PatchedVerzendingRequestInput> request,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => VerzendingPartialUpdateAsync(uuid, request, cancellationToken));

    /// <summary>
    /// DELETE /verzendingen/{uuid}
    /// </summary>
    public Task<ZgwResult<ZgwEmpty>> VerzendingDestroyAsync(
        string uuid,
        CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwEmpty>(
            HttpMethod.Delete,
            $"verzendingen/" + Segment(uuid),
            null,
            null,
            "verzending_destroy",
            cancellationToken);

    /// <summary>
    /// Synchronous wrapper around <see cref="VerzendingDestroyAsync(string, CancellationToken)"/>.
    /// </summary>
    public ZgwResult<ZgwEmpty> VerzendingDestroy(
        string uuid,
        CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => VerzendingDestroyAsync(uuid, cancellationToken));
}
