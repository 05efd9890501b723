/*
 * Appends timestamped lines to log files under AppDataPaths.Logs and swallows every failure, so
 * callers in catch blocks never get a second exception. Write formats an error entry and sends it
 * to a dated file through Append. PlacementTrace sends its lines to a fixed file through the same
 * method. Tag turns an id into a short SHA-256 token for log lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FamilyPlanner
{
    /// <summary>
    /// Error log under AppDataPaths.Logs, one file per day. Called from catch blocks and static
    /// initializers, so it never throws.
    /// </summary>
    internal static class ErrorLog
    {
        private const long MaxFileBytes = 1024 * 1024;
        private static readonly object gate = new object();

        internal static void Write(string area, Exception error, string detail = null)
        {
            StringBuilder line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(' ').Append(area);
            if (!string.IsNullOrEmpty(detail)) line.Append(" | ").Append(detail);
            if (error != null) line.Append(Environment.NewLine).Append(error);
            // DateTime.Now is read a second time here, so an entry written at midnight can carry
            // one day's timestamp but land in the next day's file.
            Append("error-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log", line.ToString());
        }

        /// <summary>A short stable token for an id that may be an e-mail address.</summary>
        internal static string Tag(string value)
        {
            if (value == null) return "(null)";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                // The first four hash bytes become eight lower-case hex digits after '#'.
                return "#" + BitConverter.ToString(hash, 0, 4).Replace("-", "").ToLowerInvariant();
            }
        }

        internal static void Append(string fileName, string line)
        {
            try
            {
                // One lock makes the size check and the append a single step across threads.
                lock (gate)
                {
                    Directory.CreateDirectory(AppDataPaths.Logs);
                    string path = Path.Combine(AppDataPaths.Logs, fileName);
                    FileInfo info = new FileInfo(path);
                    // The size is checked before writing, so a file can pass 1 MiB by one line,
                    // and later lines are dropped.
                    if (info.Exists && info.Length > MaxFileBytes) return;
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>Diagnostic trace of window placement and switch clicks; never throws.</summary>
    internal static class PlacementTrace
    {
        internal static void Write(string line)
        {
            ErrorLog.Append("placement.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line);
        }
    }
}
