using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace FamilyPlanner {
    // How long the app takes to get on screen, split across the launch stages, so it
    // can be tracked down. Only a launch that takes long enough is written down — a
    // normal startup leaves no trace.
    internal static class StartupTimer {
        // How long a launch may take before it is worth recording.
        internal static readonly TimeSpan SlowAfter = TimeSpan.FromSeconds(5);

        private static readonly List<KeyValuePair<string, DateTime>> marks = new List<KeyValuePair<string, DateTime>>();
        private static bool finished;

        internal static void Mark(string stage) { marks.Add(new KeyValuePair<string, DateTime>(stage, DateTime.Now)); }

        // Called once the page has actually been drawn.
        internal static void Finish() {
            // Only the first call reports, so one launch writes at most one line.
            if (finished) return;
            finished = true;
            Mark("first render");
            DateTime start;
            // Marking "first render" just above means marks is never empty here, so marks[0] is a
            // valid fallback when the process start time can't be read.
            try { start = Process.GetCurrentProcess().StartTime; } catch { start = marks[0].Value; }
            string line = Report(start, marks);
            if (line != null) ErrorLog.Write("Slow startup", null, line);
        }

        // The slow-start line: total time first, then each stage with the gap since
        // the one before. Null when the launch was quick and isn't worth writing down.
        internal static string Report(DateTime processStart, IList<KeyValuePair<string, DateTime>> stages) {
            return ReportSteps(processStart, stages, SlowAfter, "0.0");
        }

        internal static string ReportSteps(DateTime start, IList<KeyValuePair<string, DateTime>> stages, TimeSpan slowAfter, string secondsFormat) {
            if (stages == null || stages.Count == 0) return null;
            // Total runs from start to the last mark, not to now. With start at 0 and marks at 2s
            // and 6s, this gives "total 6.0s · a +2.0s · b +4.0s".
            TimeSpan total = stages[stages.Count - 1].Value - start;
            // A total exactly equal to slowAfter is still reported.
            if (total < slowAfter) return null;
            DateTime last = start;
            var parts = new List<string>();
            foreach (KeyValuePair<string, DateTime> stage in stages) {
                // The invariant culture keeps '.' as the decimal point whatever the user's locale.
                parts.Add(stage.Key + " +" + (stage.Value - last).TotalSeconds.ToString(secondsFormat, CultureInfo.InvariantCulture) + "s");
                last = stage.Value;
            }
            return "total " + total.TotalSeconds.ToString(secondsFormat, CultureInfo.InvariantCulture) + "s · " + string.Join(" · ", parts);
        }
    }

    // The per-step timer for work that runs in several steps. It notes when each
    // step happened and says where the whole thing went.
    internal sealed class StepTimer {
        private readonly DateTime start = DateTime.Now;
        private readonly List<KeyValuePair<string, DateTime>> marks = new List<KeyValuePair<string, DateTime>>();
        private bool finished;

        /// <summary>
        /// Marks made after Finish are dropped.
        /// </summary>
        internal void Mark(string stage) { if (!finished) marks.Add(new KeyValuePair<string, DateTime>(stage, DateTime.Now)); }

        // The same report as the start-up timing, just with finer timing and its own
        // threshold.
        internal void Finish(string what, TimeSpan slowAfter) {
            if (finished) return;
            // The closing mark makes the total run to now, and gives a timer with no marks a line.
            Mark("finish");
            finished = true;
            string line = StartupTimer.ReportSteps(start, marks, slowAfter, "0.00");
            if (line != null) ErrorLog.Write(what, null, line);
        }
    }
}
