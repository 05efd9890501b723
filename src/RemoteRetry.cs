using System;
using System.Globalization;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// A remote-calendar error carrying its HTTP status, so a caller can tell "this
    /// event is gone" apart from an ordinary failure.
    internal sealed class RemoteApiException : InvalidOperationException
    {
        public readonly int StatusCode;
        public RemoteApiException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
        /// <summary>
        /// Gives 0 for any exception that is not a RemoteApiException.
        /// </summary>
        internal static int StatusOf(Exception error)
        {
            var e = error as RemoteApiException;
            return e != null ? e.StatusCode : 0;
        }
    }

    /// Retries for calendar requests, so one retryable answer, whether the API is briefly
    /// busy or the network fails, does not lose an edit.
    internal static class RemoteRetry
    {
        /// The longest Retry-After worth waiting for; a longer one ends the retries.
        internal static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(20);
        private static readonly Random Jitter = new Random();

        internal static bool IsTransient(int status, string body)
        {
            switch (status)
            {
                case 429: case 500: case 502: case 503: case 504:
                    return true;
            }
            // A 403 counts as retryable only when the body names a rate limit. Any other 403 is a
            // real refusal and fails at once.
            return status == 403 && !string.IsNullOrEmpty(body)
                && (body.IndexOf("rateLimitExceeded", StringComparison.OrdinalIgnoreCase) >= 0
                 || body.IndexOf("userRateLimitExceeded", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// Wait before an attempt, or null to stop. The exponential schedule and the
        /// Retry-After answer come from one function so a retry-after longer than what
        /// the caller can wait stops instead of being cut and retried too early.
        internal static TimeSpan? DelayBefore(int attempt, TimeSpan? retryAfter)
        {
            // attempt starts at 1. With MaxAttempts = 3, a request is sent at most three times,
            // and the wait before attempt 3 is the last one.
            if (attempt >= MaxAttempts) return null;
            // A Retry-After in the past gives a negative span, which is clamped to an immediate
            // retry. One over LongestWait stops the retries instead of retrying too early.
            if (retryAfter.HasValue) return retryAfter.Value > LongestWait ? (TimeSpan?)null : (retryAfter.Value < TimeSpan.Zero ? TimeSpan.Zero : retryAfter.Value);
            int jitter;
            // System.Random is not thread-safe, and calls from several requests can overlap.
            lock (Jitter) jitter = Jitter.Next(0, 250);
            // The wait doubles each time, plus up to 249 ms of jitter: attempt 1 waits 1000–1249
            // ms and attempt 2 waits 2000–2249 ms.
            return TimeSpan.FromMilliseconds(1000 * (1 << (attempt - 1)) + jitter);
        }

        internal static TimeSpan? RetryAfterOf(HttpResponseMessage response)
        {
            if (response == null || response.Headers.RetryAfter == null) return null;
            var ra = response.Headers.RetryAfter;
            if (ra.Delta.HasValue) return ra.Delta.Value;
            // An absolute Retry-After date is turned into a wait from now, and can come out
            // negative.
            return ra.Date.HasValue ? ra.Date.Value - DateTimeOffset.UtcNow : (TimeSpan?)null;
        }

        /// One request, returning the response body. The request is built anew for every
        /// attempt since an HttpRequestMessage cannot be sent twice; build must put the
        /// token and the body on it. A network error or a retryable answer is logged and
        /// tried again after a wait; otherwise the error text comes from fail, given the
        /// status, the reason and the body.
        internal static async Task<string> SendAsync(HttpClient http, Func<HttpRequestMessage> build, Func<int, string, string, string> fail)
        {
            for (int attempt = 1; ; attempt++)
            {
                HttpResponseMessage response = null;
                Exception sendError = null;
                // The request is disposed before the wait, and a new one is built for each
                // attempt.
                using (var request = build())
                {
                    try { response = await http.SendAsync(request); }
                    catch (HttpRequestException e) { sendError = e; }
                    catch (TaskCanceledException e) { sendError = e; }
                }
                if (sendError != null)
                {
                    var delay = DelayBefore(attempt, null);
                    // Rethrows the original network exception with its stack trace intact once the
                    // attempts run out.
                    if (!delay.HasValue) ExceptionDispatchInfo.Capture(sendError).Throw();
                    ErrorLog.Write("Remote request retry", sendError, "attempt " + attempt);
                    await Wait(delay.Value);
                    continue;
                }
                using (response)
                {
                    // The body is read before the status is checked, since IsTransient needs it to
                    // spot a rate-limit 403, and fail receives it too.
                    var body = response.Content == null ? "" : await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode) return body;
                    int status = (int)response.StatusCode;
                    if (IsTransient(status, body))
                    {
                        var wait = DelayBefore(attempt, RetryAfterOf(response));
                        if (wait.HasValue)
                        {
                            ErrorLog.Write("Remote request retry", new RemoteApiException(status, "HTTP " + status.ToString(CultureInfo.InvariantCulture) + " " + response.ReasonPhrase), "attempt " + attempt);
                            await Wait(wait.Value);
                            continue;
                        }
                    }
                    // A non-retryable status, or a retryable one whose retries are used up or
                    // whose Retry-After is too long, ends here. Callers read StatusCode from the
                    // exception.
                    throw new RemoteApiException(status, fail(status, response.ReasonPhrase, body));
                }
            }
        }

        /// Mutable so a test can make a second call return straight away.
        internal static Func<TimeSpan, Task> Wait = t => Task.Delay(t);
        internal const int MaxAttempts = 3;
    }
}
