using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>
    /// The pieces every browser sign-in shares (OAuth 2.0 for installed apps: a loopback
    /// redirect with PKCE), the JSON of token replies and the protection of stored credentials.
    /// </summary>
    internal static class OAuthLoopback
    {
        // Ties protected values to this use; the protection itself is Windows' per-user key.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FamilyPlanner credentials v1");
        // Dictionaries as plain JSON objects ({"key":"value"}), the shape of Google's extended properties.
        private static readonly DataContractJsonSerializerSettings JsonSettings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        internal sealed class Reply
        {
            public string Code;
            public string State;
            public string Error;
        }

        /// <summary>
        /// Opens the browser at the sign-in page and waits on the listener (started by the caller
        /// on http://localhost:port/) for the redirect that carries code, state or error. The
        /// listener is closed and finished is called however it ends; stopping the listener
        /// (cancelling the sign-in) ends it with google.loginCancelled.
        /// </summary>
        internal static async Task<Reply> WaitForRedirectAsync(HttpListener listener, string authorizeUrl, Action finished)
        {
            try
            {
                Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception ex)
                    {
                        if (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                            throw new InvalidOperationException(MinenixLocalization.T("google.loginCancelled"), ex);
                        throw;
                    }
                    NameValueCollection query = context.Request.QueryString;
                    if (query["code"] == null && query["error"] == null && query["state"] == null)
                    {
                        // The browser also asks for things such as /favicon.ico.
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        continue;
                    }
                    Reply reply = new Reply { Code = query["code"], State = query["state"], Error = query["error"] };
                    string text = MinenixLocalization.T(reply.Error == null ? "google.browserDone" : "google.browserCancelled");
                    byte[] page = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(MinenixLocalization.T("app.name"))
                        + "</title></head><body><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = page.Length;
                    await context.Response.OutputStream.WriteAsync(page, 0, page.Length);
                    context.Response.Close();
                    return reply;
                }
            }
            finally
            {
                try
                {
                    listener.Stop();
                    listener.Close();
                }
                catch (Exception ex) { ErrorLog.Write("Close sign-in listener", ex); }
                if (finished != null) finished();
            }
        }

        /// <summary>PKCE code verifier: 32 random bytes, base64url, 43 characters.</summary>
        internal static string NewVerifier()
        {
            return Base64Url(RandomNumberGenerator.GetBytes(32));
        }

        /// <summary>PKCE S256 challenge: base64url of the SHA-256 of the verifier.</summary>
        internal static string ChallengeFor(string verifier)
        {
            using (SHA256 sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier ?? "")));
        }

        internal static string NewState()
        {
            return Base64Url(RandomNumberGenerator.GetBytes(24));
        }

        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
            finally { probe.Stop(); }
        }

        /// <summary>The window every service fetches: a year back to two years ahead of today.</summary>
        internal static bool InSyncRange(DateTime start)
        {
            return start >= DateTime.Today.AddYears(-1) && start < DateTime.Today.AddYears(2);
        }

        internal static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>Encrypts for the current Windows user (DPAPI).</summary>
        internal static byte[] Protect(string value)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? ""), Entropy, DataProtectionScope.CurrentUser);
        }

        /// <summary>Throws CryptographicException for data protected by another user or for another use.</summary>
        internal static string Unprotect(byte[] data)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// DataContract JSON; never throws and never returns null: blank or unreadable text gives
        /// an empty object, so an error reply without a body still reports its status.
        /// </summary>
        internal static T Read<T>(string json)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(json))
                {
                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        object value = new DataContractJsonSerializer(typeof(T), JsonSettings).ReadObject(stream);
                        if (value != null) return (T)value;
                    }
                }
            }
            catch (Exception ex) { ErrorLog.Write("Read JSON reply", ex, typeof(T).Name); }
            return Activator.CreateInstance<T>();
        }

        internal static string Write<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T), JsonSettings).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
