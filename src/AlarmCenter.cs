/*
 * Keeps an in-memory list of labelled alarms, each with its own dispatcher timer that checks once
 * per second whether its due time has passed. A due alarm stops its timer, leaves the list, plays
 * the exclamation sound and shows a topmost notice dialog. Add, a successful Remove and each
 * firing raise Changed so listeners can re-read Entries.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Windows.UI.Notifications;
using Windows.Foundation;

namespace FamilyPlanner {
    internal static class AlarmCenter {
        internal sealed class Entry {
            internal Guid Id;
            internal DateTime Due;
            internal string Label;
            internal DispatcherTimer Timer;
        }
        static readonly List<Entry> entries = new List<Entry>();
        internal static event Action Changed;
        /// <summary>
        /// Returns a new list sorted by due time, so callers can enumerate it while alarms are
        /// added or removed.
        /// </summary>
        internal static IList<Entry> Entries { get { return entries.OrderBy(x => x.Due).ToList(); } }

        internal static void Add(DateTime due, string label) {
            Entry e = new Entry {
                Id = Guid.NewGuid(),
                Due = due,
                Label = string.IsNullOrWhiteSpace(label) ? MinenixLocalization.T("alarm.default") : label.Trim()
            };
            e.Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            e.Timer.Tick += (a,b) => {
                // Polled each second, so an alarm fires up to a second late, and one added with a
                // past time fires on the first tick.
                if (DateTime.Now < e.Due) return;
                e.Timer.Stop();
                entries.Remove(e);
                SystemSounds.Exclamation.Play();
                new NoticeWindow(e.Label, false, MinenixLocalization.T("alarm.noticeTitle")) { Topmost = true }.ShowDialog();
                if (Changed != null) Changed();
            };
            entries.Add(e); e.Timer.Start();
            if (Changed != null) Changed();
        }

        internal static void Remove(Guid id) {
            // An unknown id returns without raising Changed.
            Entry e = entries.FirstOrDefault(x => x.Id == id);
            if (e == null) return;
            e.Timer.Stop(); entries.Remove(e);
            if (Changed != null) Changed();
        }
    }
}
