using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FamilyPlanner
{
    /// Popup shown when a reminder fires and won't go away on its own.
    public class ReminderWindow : Window
    {
        /// <summary>
        /// Set by whichever ends the popup first: a snooze, done, or closing. It makes sure
        /// complete runs exactly once, even when a button's Close() also raises Closed.
        /// </summary>
        bool completed;
        /// <summary>
        /// complete gets the snooze length in minutes, or null when the reminder is dismissed.
        /// </summary>
        public ReminderWindow(List<PlannerItem> due, Action<int?> complete, Rect targetBounds)
        {
            Width = 410; SizeToContent = SizeToContent.Height; WindowStyle = WindowStyle.None;
            AllowsTransparency = true; Background = Brushes.Transparent; ShowInTaskbar = false;
            // ShowActivated is false, so a reminder firing in the background doesn't take focus
            // from whatever the user is typing into. Topmost still keeps it visible.
            Topmost = true; ShowActivated = false; WindowStartupLocation = WindowStartupLocation.Manual;
            // ActualWidth and ActualHeight are only known once the content has been measured, so
            // the window is centered on targetBounds after rendering and not in the constructor.
            // When the popup is bigger than the target, Math.Max keeps it at the target's top-left
            // corner and stops it going negative. For example, a 1000-wide target and a 410-wide
            // popup put Left at target.Left + 295.
            ContentRendered += (_, __) =>
            {
                Left = targetBounds.Left + Math.Max(0, (targetBounds.Width - ActualWidth) / 2);
                Top = targetBounds.Top + Math.Max(0, (targetBounds.Height - ActualHeight) / 2);
            };
            MinenixPopupChrome.EnableTopDrag(this);
            var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            panel.Children.Add(new TextBlock { Text = MinenixLocalization.T("reminder.heading"), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brush(MinenixPopupChrome.AccentInkColor) });
            foreach (var d in due)
            {
                // A reminder set for 0 minutes fires at the start time and shows "now" rather than
                // "0 minutes before".
                var shownAt = d.ReminderMinutes > 0 ? MinenixLocalization.F("reminder.minutesBefore", d.ReminderMinutes) : MinenixLocalization.T("reminder.now");
                panel.Children.Add(new TextBlock
                {
                    Text = MinenixLocalization.F("reminder.line", shownAt, d.AllDay ? MinenixLocalization.T("main.today") : d.Start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), d.Title),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 9, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 15, 0, 0) };
            foreach (var choice in new[] { new { Label = MinenixLocalization.F("reminder.snooze", 5), Minutes = 5 }, new { Label = MinenixLocalization.F("reminder.snooze", 10), Minutes = 10 }, new { Label = MinenixLocalization.F("reminder.snooze", 30), Minutes = 30 } })
            {
                var snooze = MinenixPopupChrome.RoleButton(choice.Label, ButtonRole.Secondary, 72, 32);
                // The minutes are stored on the button and read back from Tag, so each click
                // handler reports its own choice and not the loop variable.
                snooze.Tag = choice.Minutes;
                snooze.Margin = new Thickness(0, 0, 6, 0);
                snooze.Click += (_, __) => { if (completed) return; completed = true; complete((int)snooze.Tag); Close(); };
                actions.Children.Add(snooze);
            }
            var ok = MinenixPopupChrome.RoleButton(MinenixLocalization.T("reminder.done"), ButtonRole.Confirm, 64, 32);
            ok.Click += (_, __) => { if (completed) return; completed = true; complete(null); Close(); };
            actions.Children.Add(ok);
            panel.Children.Add(actions);
            Content = MinenixPopupChrome.Shell(panel);
            // Covers the case where the popup is closed without pressing a button. That is treated
            // like done, and complete gets null.
            Closed += (_, __) => { if (completed) return; completed = true; complete(null); };
        }
        static Brush Brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    /// One change made to a remote event, kept in a file until the planner file is saved too.
    /// If the app closes in between, the change is read back on the next start, so the record
    /// carries everything it needs: the planner item as it will be afterwards, the calendar
    /// and event it aims at, the provider and the account.
    [System.Runtime.Serialization.DataContract]
    public sealed class RemoteChange
    {
        /// Identifies this record. Only this copy is removed when its step succeeds, never an
        /// identical change made later.
        [System.Runtime.Serialization.DataMember] public string Id;
        [System.Runtime.Serialization.DataMember] public string ItemId;
        /// The event link the item had before the change; the change is only replayed onto an
        /// item that still has it.
        [System.Runtime.Serialization.DataMember] public string OldEventId;
        /// The item as it will be afterwards; null for a deletion.
        [System.Runtime.Serialization.DataMember] public PlannerItem After;
        /// Where the change aims.
        [System.Runtime.Serialization.DataMember] public string CalendarId;
        /// The event, or the whole series, on the provider's side.
        [System.Runtime.Serialization.DataMember] public string RemoteEventId;
        /// The provider it is filed with. A record without one belongs to Google.
        [System.Runtime.Serialization.DataMember] public string Provider;
        /// Who was signed in when it happened. While a different account is signed in, the
        /// remote is left alone instead of being changed somewhere the user never asked for.
        [System.Runtime.Serialization.DataMember] public string Account;
        [System.Runtime.Serialization.DataMember] public DateTime Created;
    }

    /// Reads the change records.
    internal static class RemoteChangeJournal
    {
        /// Record the change; call it before asking the network to do anything. After == null
        /// asks for a deletion.
        internal static RemoteChange Begin(PlannerItem before, PlannerItem after, bool wholeSeries)
        {
            // With no item there is nothing to identify the change, so no record is written. A
            // null return tells the caller the change has no record on file.
            if (before == null) return null;
            var change = new RemoteChange
            {
                Id = Guid.NewGuid().ToString("N"), ItemId = before.Id, OldEventId = before.GoogleEventId,
                After = after == null ? null : after.Clone(),
                CalendarId = before.GoogleCalendarId,
                RemoteEventId = wholeSeries && !string.IsNullOrWhiteSpace(before.GoogleRecurringEventId)
                    ? before.GoogleRecurringEventId : before.GoogleEventId,
                Created = DateTime.Now
            };
            var owner = ExternalCalendar.ProviderFor(before);
            change.Provider = owner.Id;
            change.Account = owner.ConnectedAccountId;
            try
            {
                var pending = Store.LoadRemoteChanges();
                // A null load means the existing file could not be read. Writing a list holding
                // only this change would throw away the records already there.
                if (pending == null) return null; // existing file could not be read
                pending.Add(change);
                Store.SaveRemoteChanges(pending);
                return change;
            }
            catch (Exception e)
            {
                ErrorLog.Write("Write remote change record", e);
                return null;
            }
        }

        /// Remove the finished changes. Does nothing when none of them is on file, so it can
        /// run after every successful save without rewriting the file each time.
        internal static void Finish(IEnumerable<RemoteChange> changes)
        {
            // The set is built only from record ids, so the removal below never touches a later
            // identical change that has a different Id.
            var ids = new HashSet<string>((changes ?? Enumerable.Empty<RemoteChange>()).Where(x => x != null).Select(x => x.Id), StringComparer.Ordinal);
            if (ids.Count == 0) return;
            try
            {
                var pending = Store.LoadRemoteChanges();
                if (pending == null) return; // do not let a damaged record replace the old file
                // Null entries are dropped along with the finished ones. The file is rewritten
                // only when something was actually removed.
                if (pending.RemoveAll(x => x == null || ids.Contains(x.Id)) > 0)
                    Store.SaveRemoteChanges(pending);
            }
            catch (Exception e) { ErrorLog.Write("Clear remote change record", e); }
        }

        internal static void Finish(RemoteChange change) { if (change != null) Finish(new[] { change }); }

        /// Apply the saved changes to the planner and undo on the remote side what is still
        /// outstanding. Returns how many changes were applied; 0 when the items file failed
        /// to load, since replaying onto the fallback data would save that as the user's calendar.
        internal static async System.Threading.Tasks.Task<int> ReplayAsync(List<PlannerItem> items, ICalendarSyncSource source)
        {
            // Replaying onto fallback data and then saving would overwrite the user's real
            // calendar with it.
            if (Store.CurrentItemsUnreadable) return 0;
            List<RemoteChange> saved;
            try { saved = Store.LoadRemoteChanges(); }
            catch (Exception e) { ErrorLog.Write("Read remote change record", e); return 0; }
            if (saved == null || saved.Count == 0) return 0;
            int applied = 0;
            foreach (var change in saved.Where(x => x != null))
            {
                var i = items.FindIndex(x => x.Id == change.ItemId);
                // The change is replayed only if the item still has the event link it had before
                // the change. That keeps a record from being applied twice, or onto an item that
                // was relinked since. A record without an OldEventId is never replayed onto an
                // item.
                if (i >= 0 && !string.IsNullOrWhiteSpace(change.OldEventId) && items[i].GoogleEventId == change.OldEventId)
                {
                    if (change.After == null) items.RemoveAt(i); else items[i] = change.After.Clone();
                    applied++;
                }
            }
            if (applied > 0)
            {
                ErrorLog.Write("Recover remote change", new InvalidOperationException("지난 실행이 원격을 바꾼 뒤 일정 파일을 저장하지 못했다"), applied + "건");
                // If the save fails, the records are kept and this step is not finished, so the
                // next start replays them again.
                if (!Store.Save(items)) return applied; // leave the record for the next try
            }
            var done = new List<RemoteChange>();
            foreach (var change in saved.Where(x => x != null))
            {
                // Records with no provider belong to Google.
                var account = source.AccountOf(string.IsNullOrWhiteSpace(change.Provider) ? "google" : change.Provider);
                // signed out, or someone else: keep the record and leave the remote alone
                if (account == null || (!string.IsNullOrWhiteSpace(change.Account) && change.Account != account)) continue;
                if (string.IsNullOrWhiteSpace(change.RemoteEventId))
                {
                    // There is no remote id to delete, so the record is cleared without any
                    // network call.
                    ErrorLog.Write("Recover remote change", new InvalidOperationException("지울 원격 일정이 없어 기록만 정리한다"), change.Provider);
                    done.Add(change);
                    continue;
                }
                // A record is finished only after its remote delete succeeds. A failed one stays
                // on file for the next start.
                try { await source.DeleteRemoteAsync(change.CalendarId, change.RemoteEventId, change.Provider); done.Add(change); }
                catch (Exception e) { ErrorLog.Write("Recover remote change", e, "event " + ErrorLog.Tag(change.RemoteEventId)); }
            }
            Finish(done);
            return applied;
        }
    }
}
