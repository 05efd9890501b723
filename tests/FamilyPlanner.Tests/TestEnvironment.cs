using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ServiceStandIns;

namespace FamilyPlanner.Tests
{
    /// <summary>
    /// Runs before any test: the process works in a UTC+ zone (Korea, the program's home), on its
    /// own data folder (set before AppDataPaths is first touched), with the sign-in and calendar
    /// addresses pointed at the stand-in server on this machine and the stand-in browser first on
    /// the PATH.
    /// </summary>
    internal static class TestEnvironment
    {
        internal static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "minenix-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string ServiceOrigin = "http://127.0.0.1:" + FreePort();
        private static StandInServer standIns;

        [ModuleInitializer]
        internal static void Start()
        {
            Environment.SetEnvironmentVariable("TZ", "Asia/Seoul");
            TimeZoneInfo.ClearCachedData();
            Directory.CreateDirectory(DataRoot);
            Environment.SetEnvironmentVariable("MINENIX_DATA_ROOT", DataRoot);
            Environment.SetEnvironmentVariable("MINENIX_SERVICE_ORIGIN", ServiceOrigin);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot(), "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>The stand-in server at ServiceOrigin, started on first use; tests add their services to it.</summary>
        internal static StandInServer StandIns
        {
            get
            {
                lock (DataRoot)
                {
                    if (standIns == null) standIns = new StandInServer(ServiceOrigin);
                    return standIns;
                }
            }
        }

        internal static string RepositoryRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (folder != null && !Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
            return folder == null ? AppContext.BaseDirectory : folder.FullName;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
