/*
 * Pushes the current user's name and the client's remote IP into the Serilog log context as
 * UserName and IP, then passes the request to the next middleware.
 */
using Microsoft.AspNetCore.Http;
using Serilog.Context;

namespace Brateria.Enterprise.Portal.Data
{
    public class LogUserNameMiddleware
    {
        private readonly RequestDelegate _next;

        public LogUserNameMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public Task Invoke(HttpContext context)
        {
            LogContext.PushProperty("UserName", context.User.Identity.Name);
            // IP is pushed as null when the connection reports no remote address.
            var remoteIP = context.Connection.RemoteIpAddress?.ToString();
            LogContext.PushProperty("IP", remoteIP);
            return _next.Invoke(context);
        }
    }
}
