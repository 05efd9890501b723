using System;

namespace FamilyPlanner
{
    /// <summary>
    /// MINENIX_SERVICE_ORIGIN (for example http://127.0.0.1:5000), read once, replaces the scheme
    /// and host of the sign-in and calendar API addresses; their paths stay as the code builds
    /// them. Unset, every address is used as it is.
    /// </summary>
    internal static class ServiceOrigin
    {
        private static readonly string origin = (Environment.GetEnvironmentVariable("MINENIX_SERVICE_ORIGIN") ?? "").Trim().TrimEnd('/');

        internal static string Of(string address)
        {
            if (origin.Length == 0) return address;
            int host = address.IndexOf("://", StringComparison.Ordinal) + 3;
            int path = address.IndexOf('/', host);
            return origin + (path < 0 ? "" : address.Substring(path));
        }
    }
}
