namespace Brateria.Zgw;

/// <summary>Outcome of <see cref="ZgwClient.UploadAndLinkAsync"/>. <see cref="Link"/> is null
/// when the upload itself failed.</summary>
public sealed record UploadAndLinkResult(ZgwResult<DocumentTransferState> Upload, ZgwResult<Models.Zaken.ZaakInformatieObject>? Link)
{
    /// <summary>
    /// False when Link is null, which means the upload failed and no link was attempted.
    /// </summary>
    public bool IsSuccess => Upload.IsSuccess && (Link?.IsSuccess ?? false);
}

/// <summary>A cancellation that arrived while the relation was still pending. The
/// document exists; the relation POST may or may not have reached the server.
/// Thrown by <see cref="ZgwClient.UploadAndLinkAsync"/> and
/// <see cref="ZgwClient.UploadAndLink"/>; <see cref="Upload"/> carries the finished
/// upload so the caller keeps the document URL and need not upload again.</summary>
public sealed class UploadAndLinkCanceledException : OperationCanceledException
{
    /// <summary>
    /// The successful upload result, kept so the caller can still reach the document URL after the
    /// cancellation.
    /// </summary>
    public ZgwResult<DocumentTransferState> Upload { get; }

    /// <summary>
    /// Passes the token to the base class so callers can check which token caused the cancellation.
    /// </summary>
    internal UploadAndLinkCanceledException(ZgwResult<DocumentTransferState> upload, CancellationToken ct)
        : base("Upload completed; linking was cancelled and may have reached the server. Do not upload again.", ct)
        => Upload = upload;
}
