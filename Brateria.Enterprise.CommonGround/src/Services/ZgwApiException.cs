using System.Net;
using Brateria.Enterprise.CommonGround.Models;

namespace Brateria.Enterprise.CommonGround.Services;

/// <summary>
/// A ZGW API answered with an error status; ErrorResponse holds its problem details when the body had them.
/// </summary>
public class ZgwApiException : Exception
{
    public ZgwApiException(string message, HttpStatusCode statusCode, ZgwErrorResponse? errorResponse)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorResponse = errorResponse;
    }

    public HttpStatusCode StatusCode { get; }

    public ZgwErrorResponse? ErrorResponse { get; }
}
