/*
 * Syncs Google Tasks lists into the planner's item list and calendar settings. Each list becomes a
 * pseudo-calendar whose id is "tasks:" followed by the list id, and each task becomes an all-day
 * to-do row. SyncAsync drives the process one list at a time: it builds the setting, pushes
 * waiting local rows through UpsertAsync and TaskWrite, then reads the tasks back into rows with
 * ApplyTask and drops rows whose task is gone. TaskUrl turns a pseudo-calendar id back into API
 * paths. RemoveMirroredTaskEvents removes ordinary Google event rows that duplicate a task row by
 * trimmed title and day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace FamilyPlanner
{
    /// <summary>
    /// Google Tasks lists, kept among the calendar settings under pseudo-calendar ids
    /// ("tasks:" + list id), and their rows (GoogleTaskEvent).
    /// </summary>
    internal static class GoogleTasks
    {
        /// <summary>
        /// IsSource and TaskUrl both depend on this prefix to tell task lists apart from real
        /// calendars and to recover the Google list id.
        /// </summary>
        internal const string SourcePrefix = "tasks:";

        internal static bool IsSource(string calendarId)
        {
            return calendarId != null && calendarId.StartsWith(SourcePrefix, StringComparison.Ordinal);
        }

        private static string Api
        {
            get { return ServiceOrigin.Of("https://tasks.googleapis.com/tasks/v1"); }
        }

        /// <summary>
        /// Tasks API v1: sends the rows waiting to go (new ones, completions, edits of tasks made
        /// here), then reads every list with its tasks into rows; rows of tasks gone from the
        /// server go too. One setting per list, Visible, Listed and Color kept from previous.
        /// </summary>
        internal static async Task<List<GoogleCalendarSetting>> SyncAsync(List<PlannerItem> items, List<GoogleCalendarSetting> previous)
        {
            await GoogleCalendar.EnsureToken();
            List<GoogleTaskList> lists = await GoogleCalendar.ReadPagesAsync<GoogleTaskLists, GoogleTaskList>(
                Api + "/users/@me/lists?maxResults=100", x => x.Items, x => x.NextPageToken, "google.tasksFailed");
            List<GoogleCalendarSetting> sources = new List<GoogleCalendarSetting>();
            // Lists with no id are skipped, so they get neither a setting nor any rows.
            foreach (GoogleTaskList list in lists.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)))
            {
                // The previous settings may be null. A list seen for the first time starts visible
                // and listed with no colour; a known list keeps its earlier choices.
                GoogleCalendarSetting old = (previous ?? new List<GoogleCalendarSetting>()).FirstOrDefault(x => x.Id == SourcePrefix + list.Id);
                GoogleCalendarSetting source = new GoogleCalendarSetting
                {
                    Id = SourcePrefix + list.Id,
                    Name = list.Title,
                    Provider = ExternalCalendar.Google,
                    Color = old == null ? null : old.Color,
                    AccessRole = "owner",
                    Visible = old == null || old.Visible,
                    Listed = old == null || old.Listed,
                    Editable = true
                };
                sources.Add(source);
                // Local rows are sent before the list is read. New rows then carry the ids the
                // server assigned and match their tasks below, instead of coming back as duplicate
                // rows. If any upsert throws, the whole sync stops before rows are read or
                // removed.
                foreach (PlannerItem row in items.Where(x => x.GoogleCalendarId == source.Id
                                                             && (string.IsNullOrWhiteSpace(x.GoogleEventId) || x.PendingGoogleSync)).ToList())
                {
                    await UpsertAsync(row);
                }
                List<GoogleTask> tasks = await GoogleCalendar.ReadPagesAsync<GoogleTaskPage, GoogleTask>(
                    TaskUrl(source.Id, null) + "?showCompleted=true&showDeleted=true&showHidden=true&maxResults=100",
                    x => x.Items, x => x.NextPageToken, "google.tasksFailed");
                HashSet<string> live = new HashSet<string>(StringComparer.Ordinal);
                // Tasks flagged Deleted are skipped here and never enter live, so the removal step
                // below drops their rows.
                foreach (GoogleTask task in tasks.Where(x => x != null && !x.Deleted && !string.IsNullOrWhiteSpace(x.Id)))
                {
                    live.Add(task.Id);
                    PlannerItem row = items.FirstOrDefault(x => x.GoogleEventId == task.Id && x.GoogleCalendarId == source.Id);
                    if (row == null)
                    {
                        // A task with no matching row gets a fresh row with a new Guid id, which
                        // ApplyTask then fills.
                        row = new PlannerItem { Id = Guid.NewGuid().ToString() };
                        items.Add(row);
                    }
                    ApplyTask(row, task, source);
                }
                // Only rows that were sent and are not waiting to go are removed. A row with no
                // event id, or one still marked pending, survives even though its task is not in
                // live.
                items.RemoveAll(x => x.GoogleCalendarId == source.Id && !string.IsNullOrWhiteSpace(x.GoogleEventId)
                                     && !x.PendingGoogleSync && !live.Contains(x.GoogleEventId));
            }
            return sources;
        }

        /// <summary>A task as an all-day to-do on its due day: no time, repeat, reminder or rollover.</summary>
        internal static void ApplyTask(PlannerItem row, GoogleTask task, GoogleCalendarSetting source)
        {
            DateTime due;
            row.Title = string.IsNullOrWhiteSpace(task.Title) ? MinenixLocalization.T("google.untitled") : task.Title;
            row.Notes = string.IsNullOrWhiteSpace(task.Notes) ? null : task.Notes;
            // Only the date of "due" means anything; a task without one stays on the day it was first seen.
            if (task.Due != null && task.Due.Length >= 10
                && DateTime.TryParseExact(task.Due.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out due))
            {
                row.Start = due;
            }
            else
            {
                // With no usable due date, a brand-new row lands on today. An existing row keeps
                // its day with the time cut off, so a start at 14:30 becomes midnight of the same
                // day.
                row.Start = row.Start == default(DateTime) ? DateTime.Today : row.Start.Date;
            }
            // The end is the following midnight, so the all-day row spans exactly its one day.
            row.End = row.Start.AddDays(1);
            row.AllDay = true;
            row.IsTodo = true;
            row.Completed = task.Status == "completed";
            // A category that is already a valid slot is kept, so a user's choice survives later
            // syncs; anything else becomes "personal".
            row.Category = CategoryIds.IsSlot(row.Category) ? row.Category : "personal";
            row.ExternalProvider = ExternalCalendar.Google;
            row.GoogleTaskEvent = true;
            row.GoogleEventId = task.Id;
            row.GoogleCalendarId = source.Id;
            row.GoogleCalendarName = source.Name;
            row.GoogleCalendarColor = source.Color;
            row.GoogleRecurringEventId = null;
            row.GoogleEventType = null;
            row.GoogleReadOnly = false;
            row.RecurrenceFrequency = null;
            row.RecurrenceMode = null;
            row.RecurrenceDays = null;
            row.RecurrenceCount = 0;
            row.RecurrenceInterval = 0;
            row.RolloverMode = null;
            row.AutoRollover = false;
            row.ReminderMinutes = -1;
            row.ReminderConfigured = true;
            // Clearing the pending flag marks the row as matching the server, so a later sync will
            // not send it again.
            row.PendingGoogleSync = false;
        }

        /// <summary>The completion of any task; title, notes and due day only of tasks made here (google.taskMinenixOnly).</summary>
        internal static GoogleTaskWrite TaskWrite(PlannerItem row)
        {
            GoogleTaskWrite body = new GoogleTaskWrite { Status = row.Completed ? "completed" : "needsAction" };
            if (row.Completed)
            {
                // The completion time is UTC with the milliseconds written as a fixed ".000Z".
                body.Completed = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'", CultureInfo.InvariantCulture);
            }
            // A row with no event id is being created, so a new task always carries its title,
            // notes and due day. Tasks that came from Google only ever get their status written.
            if (row.CreatedInMinenix || string.IsNullOrWhiteSpace(row.GoogleEventId))
            {
                body.Title = row.Title ?? "";
                body.Notes = row.Notes;
                // Only the local start date is sent, as midnight UTC. ApplyTask reads back just
                // the first ten characters, so the day round-trips unchanged.
                body.Due = row.Start.Date.ToString("yyyy-MM-dd'T'00:00:00'.000Z'", CultureInfo.InvariantCulture);
            }
            return body;
        }

        internal static async Task UpsertAsync(PlannerItem row)
        {
            await GoogleCalendar.EnsureToken();
            string body = OAuthLoopback.Write(TaskWrite(row));
            if (string.IsNullOrWhiteSpace(row.GoogleEventId))
            {
                GoogleTask created = await GoogleCalendar.Send<GoogleTask>(HttpMethod.Post, TaskUrl(row.GoogleCalendarId, null), body);
                // Marking the row as created here makes every later TaskWrite keep sending its
                // title, notes and due day.
                row.GoogleEventId = created.Id;
                row.CreatedInMinenix = true;
            }
            else
            {
                // PATCH sends only the fields set in the body, so a Google-made task keeps its own
                // title, notes and due day.
                await GoogleCalendar.Send<GoogleTask>(new HttpMethod("PATCH"), TaskUrl(row.GoogleCalendarId, row.GoogleEventId), body);
            }
            row.GoogleTaskEvent = true;
            row.ExternalProvider = ExternalCalendar.Google;
            row.PendingGoogleSync = false;
        }

        internal static async Task DeleteAsync(PlannerItem row)
        {
            await GoogleCalendar.EnsureToken();
            try
            {
                await GoogleCalendar.Send<object>(HttpMethod.Delete, TaskUrl(row.GoogleCalendarId, row.GoogleEventId), null);
            }
            catch (InvalidOperationException error)
            {
                // An error that GoogleCalendar.IsAlreadyDeleted accepts counts as a finished
                // delete, so deleting a task twice does not fail; every other error propagates.
                if (!GoogleCalendar.IsAlreadyDeleted(error))
                {
                    throw;
                }
            }
        }

        private static string TaskUrl(string sourceId, string taskId)
        {
            // The sourceId must carry the prefix, which is cut off to get the Google list id. For
            // example, "tasks:abc" gives ".../lists/abc/tasks". A null taskId addresses the list's
            // task collection rather than one task.
            return Api + "/lists/" + OAuthLoopback.Escape(sourceId.Substring(SourcePrefix.Length)) + "/tasks"
                   + (taskId == null ? "" : "/" + OAuthLoopback.Escape(taskId));
        }

        /// <summary>
        /// Removes Google Calendar rows that only repeat a task row (same title on the same day),
        /// so the task row is the one copy. Rows not yet sent, or waiting to be sent, stay.
        /// Returns how many went.
        /// </summary>
        internal static int RemoveMirroredTaskEvents(List<PlannerItem> items)
        {
            // The set is built only from task rows. Without any, no calendar row can be a mirror,
            // so the method returns zero early.
            HashSet<string> tasks = new HashSet<string>(items.Where(x => x != null && x.GoogleTaskEvent).Select(TaskKey), StringComparer.Ordinal);
            if (tasks.Count == 0) return 0;
            // A row is removed only if it is an ordinary Google calendar event that has been sent
            // and is not pending, lives outside any task list, and has a key matching some task
            // row.
            return items.RemoveAll(x => x != null && !x.GoogleTaskEvent && !x.PendingGoogleSync && !string.IsNullOrWhiteSpace(x.GoogleEventId)
                                        && !IsSource(x.GoogleCalendarId) && ExternalCalendar.ServiceOf(x) == ExternalCalendar.Google
                                        && tasks.Contains(TaskKey(x)));
        }

        private static string TaskKey(PlannerItem item)
        {
            // The key is the trimmed title, a newline, then the date as yyyyMMdd. " Buy milk " on
            // any day and "Buy milk" on that same day therefore give the same key, while the time
            // of day is ignored.
            return (item.Title ?? "").Trim() + "\n" + item.Start.Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
