/*
 * Checks that a StepTimer finished with no marks still logs its text and total time to the error
 * logs.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class StartupTimingTests
    {
        [Fact]
        public void StepTimerWithNoMarksReportsTheTimeUpToFinish()
        {
            // A fresh GUID in the text keeps older log lines from matching.
            string what = "Slow work " + Guid.NewGuid().ToString("N");
            new StepTimer().Finish(what, TimeSpan.Zero);
            string log = string.Concat(Directory.GetFiles(AppDataPaths.Logs, "error-*.log").Select(File.ReadAllText));
            Assert.Contains(what + " | total ", log);
        }
    }
}
