using System;
using System.Net;
using AuthenticationManager;

namespace Core
{
    /// <summary>
    /// error is one static field for all callers, and any failure on any thread overwrites it.
    /// </summary>
    public static class HttpUtils
    {
        /// <summary>
        /// The text of the last failure.
        /// </summary>
        public static string error = "";

        /// <summary>
        /// Requests bytes from..to of the address (to is inclusive; long.MaxValue for the rest).
        /// Returns null on failure: isRedirected when the address now leads to a page instead of
        /// the file, unavailable when it is gone.
        /// </summary>
        public static HttpWebResponse GetWebResponse(string url, long from, long to, out bool isRedirected, out bool unavailable, AuthenticatorBase authenticator,
            string referer = null, bool useRange = true, bool pageExpected = false)
        {
            // Both out values are set first, so every return path, the catch included, leaves them
            // assigned.
            isRedirected = false;
            unavailable = false;
            try
            {
                HttpWebRequest req = CreateRequest(url, authenticator, referer);
                if (useRange && to != long.MaxValue)
                {
                    // This sends bytes=from-to with an inclusive end, so 0..1023 asks for the
                    // first 1024 bytes.
                    req.AddRange(from, to);
                }
                else if (useRange && from > 0)
                {
                    // With no end this sends bytes=from-. From 0 sends no Range header at all,
                    // which asks for the whole file.
                    req.AddRange(from);
                }
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                // The prefix test also matches types such as "text/html; charset=utf-8".
                // pageExpected turns this check off for callers that want a page.
                if (!pageExpected && response.ContentType != null && response.ContentType.StartsWith("text/html"))
                {
                    response.Close();
                    isRedirected = true;
                    error = "A page instead of the file: " + url;
                    return null;
                }
                return response;
            }
            catch (Exception e)
            {
                HttpWebResponse response = (e as WebException)?.Response as HttpWebResponse;
                // Only 404 and 410 count as gone. Every other failure, timeouts included, leaves
                // unavailable false.
                unavailable = response != null && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone);
                // The error response is closed so that its connection is released.
                response?.Close();
                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// The size of the file at the address, or -1.
        /// </summary>
        public static long GetFileSize(string url, AuthenticatorBase authenticator)
        {
            try
            {
                HttpWebRequest req = CreateRequest(url, authenticator, null);
                req.Method = "HEAD";
                using (WebResponse response = req.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length, which is the same value
                    // as a failure.
                    return response.ContentLength;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                return -1;
            }
        }

        private static HttpWebRequest CreateRequest(string url, AuthenticatorBase authenticator, string referer)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Referer = referer;
            if (authenticator != null)
            {
                // The container is shared, so cookies the server sets are also stored in the
                // authenticator's store.
                req.CookieContainer = authenticator.Cookies;
            }
            return req;
        }
    }
}
