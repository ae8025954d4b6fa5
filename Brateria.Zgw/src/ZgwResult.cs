/*
 * Outcome of a call: a success flag, status, data or error, API version and correlation id, where
 * ErrorMessage reads Error.Detail.
 */
namespace Brateria.Zgw;

public sealed class ZgwResult<T>
{
    public bool IsSuccess { get; init; }
    public int? StatusCode { get; init; }
    public T? Data { get; init; }
    public ZgwError? Error { get; init; }
    public string? ErrorMessage => Error?.Detail;
    public string? ApiVersion { get; init; }
    public string? CorrelationId { get; init; }

    /// <summary>
    /// Copies every field except the data into a result of another type, and the data is
    /// default(TNext) when not passed.
    /// </summary>
    internal ZgwResult<TNext> Convert<TNext>(TNext? data = default) => new()
    {
        IsSuccess = IsSuccess,
        StatusCode = StatusCode,
        Data = data,
        Error = Error,
        ApiVersion = ApiVersion,
        CorrelationId = CorrelationId
    };

    /// <summary>
    /// IsSuccess stays false and StatusCode stays null.
    /// </summary>
    internal static ZgwResult<T> Failure(string kind, string detail) => new() { Error = new ZgwError { Kind = kind, Detail = detail } };
}
