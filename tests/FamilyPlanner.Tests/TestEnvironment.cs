using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace FamilyPlanner.Tests
{
    /// <summary>
    /// Runs before any test: the process works in a UTC+ zone (Korea, the program's home) and on
    /// its own data folder, set before AppDataPaths is first touched.
    /// </summary>
    internal static class TestEnvironment
    {
        internal static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "minenix-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Start()
        {
            Environment.SetEnvironmentVariable("TZ", "Asia/Seoul");
            TimeZoneInfo.ClearCachedData();
            Directory.CreateDirectory(DataRoot);
            Environment.SetEnvironmentVariable("MINENIX_DATA_ROOT", DataRoot);
        }
    }
}
