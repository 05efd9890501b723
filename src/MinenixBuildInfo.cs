/*
 * Builds version text for display, taking the build time from the timestamp in the executing
 * assembly's PE header. BuildTime reads the header once under a lock and caches it, with
 * DateTime.MinValue meaning unknown. VersionWithBuild appends that time, or returns the version
 * unchanged when it is unknown. ProductVersion prefers the informational version attribute and
 * falls back to the assembly version.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace FamilyPlanner
{
    internal static class MinenixBuildInfo
    {
        /// <summary>
        /// Guards loaded and built so that concurrent first calls read the file only once.
        /// </summary>
        private static readonly object Sync = new object();
        private static bool loaded;
        private static DateTime built;

        internal static DateTime BuildTime
        {
            get
            {
                lock (Sync)
                {
                    if (!loaded)
                    {
                        built = Read();
                        loaded = true;
                    }
                    return built;
                }
            }
        }

        internal static string ProductVersion
        {
            get
            {
                object[] values = Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                if (values.Length == 0)
                {
                    return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                }
                return ((AssemblyInformationalVersionAttribute)values[0]).InformationalVersion;
            }
        }

        internal static string VersionWithBuild(string version)
        {
            DateTime date = BuildTime;
            if (date == DateTime.MinValue) return version;
            // The appended text is month-day and hour:minute in local time, formatted with the
            // invariant culture, with no year.
            return version + " · " + date.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        private static DateTime Read()
        {
            try
            {
                string location = Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(location) || !File.Exists(location)) return DateTime.MinValue;
                // Only the first 4096 bytes are read, so the PE header must start within them.
                byte[] bytes = new byte[4096];
                using (FileStream stream = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (stream.Read(bytes, 0, bytes.Length) < 512) return DateTime.MinValue;
                }
                // Offset 0x3C of the DOS header holds the file offset of the PE header.
                int offset = BitConverter.ToInt32(bytes, 0x3C);
                if (offset <= 0 || offset + 8 > bytes.Length) return DateTime.MinValue;
                if (BitConverter.ToUInt32(bytes, offset) != 0x00004550u) return DateTime.MinValue;
                // TimeDateStamp follows the 4-byte signature, the 2-byte machine field and the
                // 2-byte section count, and holds seconds since the Unix epoch.
                uint seconds = BitConverter.ToUInt32(bytes, offset + 8);
                // Zero and values above this upper bound are treated as unknown.
                if (seconds == 0 || seconds > 4102444800u) return DateTime.MinValue;
                DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
                return utc.ToLocalTime();
            }
            catch (Exception)
            {
                // Any I/O or parsing error yields MinValue, which VersionWithBuild treats as
                // unknown.
                return DateTime.MinValue;
            }
        }
    }
}
