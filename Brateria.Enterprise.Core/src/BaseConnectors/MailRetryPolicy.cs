/*
 * Retry helpers for Graph HTTP calls. They treat 429, 503 and 504 as transient and take the wait
 * from Retry-After, either as a delta or as an absolute date. Without that header the wait is the
 * fallback or two seconds, and negative waits are clamped to zero.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Threading;

namespace Brateria.Enterprise.Core.BaseConnectors;

internal static class MailRetryPolicy
{
	internal static bool IsGraphTransientStatusCode(HttpStatusCode statusCode)
	{
		return statusCode is HttpStatusCode.TooManyRequests
			or HttpStatusCode.ServiceUnavailable
			or HttpStatusCode.GatewayTimeout;
	}

	internal static TimeSpan GetRetryDelay(HttpResponseHeaders headers, TimeSpan? fallback = null)
	{
		RetryConditionHeaderValue retryAfter = headers.RetryAfter;
		if (retryAfter?.Delta != null)
		{
			return NormalizeDelay(retryAfter.Delta.Value);
		}

		if (retryAfter?.Date != null)
		{
			// A Retry-After date already in the past gives a negative span, which is clamped to
			// zero.
			return NormalizeDelay(retryAfter.Date.Value - DateTimeOffset.UtcNow);
		}

		return fallback ?? TimeSpan.FromSeconds(2);
	}

	internal static TimeSpan NormalizeDelay(TimeSpan delay)
	{
		return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
	}

	internal static void Delay(TimeSpan delay, CancellationToken ct)
	{
		// Blocks the calling thread; a cancelled token makes the wait throw TaskCanceledException
		// instead of returning.
		Task.Delay(NormalizeDelay(delay), ct).GetAwaiter().GetResult();
	}
}
